/*
 * Builds the XML continuation-task document for an alarm and reads a selection back from one.
 * GetContinuationTaskXmlDocumentString fills an ErrorMessage from the alarm, lists one
 * PossibleTask per dialog button, leaves SelectedTask with an empty type, and serializes the
 * result. GetSelectedButton deserializes a returned document and maps its selected task type back
 * to a dialog button, but only when that type is among the offered buttons' tasks. Both directions
 * go through the same button-to-task map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public static class ContinuationTaskUtil
    {
        /// <summary>
        /// Maps each alarm kind to its level text. A kind missing from this map makes
        /// GetErrorMessageLevel throw KeyNotFoundException.
        /// </summary>
        public static IDictionary<EAlarmKind, string> ALARM_KIND_MESSAGE_LEVEL_MAP
            = new Dictionary<EAlarmKind, string>
            {
                { EAlarmKind.Alarm, "ALARM" },
                { EAlarmKind.Caution, "CAUTION" },
                { EAlarmKind.Error, "ERROR" },
                { EAlarmKind.MaintenanceInfo, "MAINTENANCE" }
            };

        /// <summary>
        /// The same PossibleTask instances go into every generated document. A button absent from
        /// this map makes GetPossibleTask throw KeyNotFoundException.
        /// </summary>
        private static readonly IDictionary<EDialogButton, PossibleTask> BUTTON_TASK_MAP
            = new Dictionary<EDialogButton, PossibleTask>
            {
                { EDialogButton.Close, new PossibleTask { TaskType = TaskTypes.CLOSE, TaskText = TaskTexts.CLOSE } },
                { EDialogButton.OK, new PossibleTask { TaskType = TaskTypes.OK, TaskText = TaskTexts.OK } },
                { EDialogButton.Cancel, new PossibleTask { TaskType = TaskTypes.CANCEL, TaskText = TaskTexts.CANCEL } },
                { EDialogButton.Abort, new PossibleTask { TaskType = TaskTypes.ABORT, TaskText = TaskTexts.ABORT } },
                { EDialogButton.Retry, new PossibleTask { TaskType = TaskTypes.RETRY, TaskText = TaskTexts.RETRY } },
                { EDialogButton.Ignore, new PossibleTask { TaskType = TaskTypes.IGNORE, TaskText = TaskTexts.IGNORE } },
                { EDialogButton.Accept, new PossibleTask { TaskType = TaskTypes.ACCEPT, TaskText = TaskTexts.ACCEPT } },
                { EDialogButton.Stop, new PossibleTask { TaskType = TaskTypes.STOP, TaskText = TaskTexts.STOP } }
            };

        public static EDialogButton? GetSelectedButton(string continuationTask, EDialogButton[] dialogButtons)
        {
            ContinuationTask task;
            try
            {
                task = (ContinuationTask)IRobotService.Util.DeserializeXML(continuationTask, typeof(ContinuationTask));
            }
            catch
            {
                // Any failure to deserialize, including malformed XML, is reported as no selection
                // rather than thrown.
                return null;
            }

            // An empty TaskType is how GetContinuationTask marks a document where nothing has been
            // chosen yet.
            if (task.SelectedTask == null || string.IsNullOrEmpty(task.SelectedTask.TaskType)) return null;

            var selectedTaskType = task.SelectedTask.TaskType;

            // The offered list is rebuilt from dialogButtons with the same Close default. A type
            // not offered for this dialog therefore yields null even if the map knows it.
            var possibleTasks = GetPossibleTasks(dialogButtons);
            foreach (var pt in possibleTasks)
            {
                if (pt.TaskType == selectedTaskType)
                {
                    // The button is found by matching the task type across the whole map, taking
                    // the first entry in enumeration order whose type matches.
                    var button = BUTTON_TASK_MAP.First(kv => kv.Value.TaskType == selectedTaskType).Key;
                    return button;
                }
            }

            return null;
        }

        public static string GetContinuationTaskXmlDocumentString(AlarmBase alarmBase)
        {
            var continuationTask = GetContinuationTask(alarmBase);

            var xmlString = IRobotService.Util.GetXMLSelializedString(typeof(ContinuationTask), continuationTask);
            return xmlString;
        }

        private static ContinuationTask GetContinuationTask(AlarmBase alarmBase)
        {
            var errorMessage = new ErrorMessage();
            errorMessage.Level = GetErrorMessageLevel(alarmBase.GetAlarmKind);
            errorMessage.Code = alarmBase.Info.Code;
            errorMessage.Title = alarmBase.Info.Title;
            errorMessage.Message = alarmBase.ArengedMessage;
            errorMessage.Action = alarmBase.ArengedAction;

            var tasks = new ContinuationTask();
            tasks.ErrorMessage = errorMessage;
            tasks.Tasks = GetPossibleTasks(alarmBase.DialogButtons);

            // An empty type means no selection, and GetSelectedButton returns null for it.
            tasks.SelectedTask = new SelectedTask { TaskType = "" };

            return tasks;

        }

        private static PossibleTask[] GetPossibleTasks(EDialogButton[] dialogButtons)
        {
            // A missing or empty button list falls back to a single Close button, so the generated
            // task list is never empty.
            if (dialogButtons == null || dialogButtons.Length < 1)
            {
                dialogButtons = new[] { EDialogButton.Close };
            }
            return dialogButtons.Select(b => GetPossibleTask(b)).ToArray();
        }

        private static string GetErrorMessageLevel(EAlarmKind alarmKind)
        {
            return ALARM_KIND_MESSAGE_LEVEL_MAP[alarmKind];
        }

        private static PossibleTask GetPossibleTask(EDialogButton dialogButton)
        {
            return BUTTON_TASK_MAP[dialogButton];
        }
    }
}
