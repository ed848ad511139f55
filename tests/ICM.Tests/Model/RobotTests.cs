/*
 * Checks the continuation task exchanged as XML. ContinuationTaskUtil turns an alarm into a
 * ContinuationTask document that holds the level, code, formatted message and action, plus one
 * task for each dialog button. GetSelectedButton maps the selected task in a reply back to one of
 * the alarm's buttons. The tests round-trip through the robot service's XML serializer and also
 * cover a task that was not offered, an empty selection, unparsable XML and an alarm with no
 * buttons.
 */
using System.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.IRobotService;
using Welbetor.LS.ICM.Model.Models.Robot;
using Xunit;
using RobotServiceUtil = Welbetor.LS.ICM.IRobotService.Util;

namespace ICM.Tests.Model
{
    public class RobotTests
    {
        /// <summary>
        /// An error with code 1234 whose message and action each take one format argument, and
        /// which offers Retry and Abort.
        /// </summary>
        private static AlarmBase RetryAbortError()
        {
            return new Error
            {
                Info = new AlarmInfo { Code = 1234, Title = "Stage", Message = "Axis {0} stopped", Action = "Check {0}" },
                MsgArgs = new[] { "X" },
                ActArgs = new[] { "the cable" },
                DialogButtons = new[] { EDialogButton.Retry, EDialogButton.Abort }
            };
        }

        [Fact]
        public void ContinuationTask_CarriesTheAlarmAndItsButtons_AndTheReplyMapsBackToAButton()
        {
            var alarm = RetryAbortError();
            string xml = ContinuationTaskUtil.GetContinuationTaskXmlDocumentString(alarm);

            var sent = (ContinuationTask)RobotServiceUtil.DeserializeXML(xml, typeof(ContinuationTask));
            Assert.Equal("ERROR", sent.ErrorMessage.Level);
            Assert.Equal(1234, sent.ErrorMessage.Code);
            // The {0} placeholders are filled from MsgArgs and ActArgs: "Axis {0} stopped" with
            // "X" gives "Axis X stopped".
            Assert.Equal("Axis X stopped", sent.ErrorMessage.Message);
            Assert.Equal("Check the cable", sent.ErrorMessage.Action);
            Assert.Equal(new[] { TaskTypes.RETRY, TaskTypes.ABORT }, sent.Tasks.Select(t => t.TaskType));
            // The selected task is present but empty until one is chosen.
            Assert.Equal("", sent.SelectedTask.TaskType);

            // The scheduler answers with the same document and one task chosen.
            sent.SelectedTask.TaskType = TaskTypes.ABORT;
            string reply = RobotServiceUtil.GetXMLSelializedString(typeof(ContinuationTask), sent);
            // The selection is matched against the buttons offered, so ABORT maps to
            // EDialogButton.Abort.
            Assert.Equal(EDialogButton.Abort, ContinuationTaskUtil.GetSelectedButton(reply, alarm.DialogButtons));
        }

        [Fact]
        public void GetSelectedButton_IsNullForATaskNotOffered_AnEmptySelection_OrBrokenXml()
        {
            var alarm = RetryAbortError();
            var task = (ContinuationTask)RobotServiceUtil.DeserializeXML(
                ContinuationTaskUtil.GetContinuationTaskXmlDocumentString(alarm), typeof(ContinuationTask));

            // OK is a task type, but it is not one of the Retry and Abort tasks offered, so no
            // button is returned.
            task.SelectedTask.TaskType = TaskTypes.OK;
            Assert.Null(ContinuationTaskUtil.GetSelectedButton(RobotServiceUtil.GetXMLSelializedString(typeof(ContinuationTask), task), alarm.DialogButtons));
            task.SelectedTask.TaskType = "";
            Assert.Null(ContinuationTaskUtil.GetSelectedButton(RobotServiceUtil.GetXMLSelializedString(typeof(ContinuationTask), task), alarm.DialogButtons));
            // An unclosed element cannot be parsed, and the result is null rather than an
            // exception.
            Assert.Null(ContinuationTaskUtil.GetSelectedButton("<ContinuationTask>", alarm.DialogButtons));
        }

        [Fact]
        public void AnAlarmWithoutButtons_OffersClose()
        {
            var caution = new Caution { Info = new AlarmInfo { Code = 1, Title = "t", Message = "m" } };
            var task = (ContinuationTask)RobotServiceUtil.DeserializeXML(
                ContinuationTaskUtil.GetContinuationTaskXmlDocumentString(caution), typeof(ContinuationTask));

            Assert.Equal("CAUTION", task.ErrorMessage.Level);
            Assert.Equal(TaskTypes.CLOSE, task.Tasks.Single().TaskType);
            task.SelectedTask.TaskType = TaskTypes.CLOSE;
            // The button list passed here is null, yet CLOSE still maps to Close, matching the
            // single task offered for an alarm without buttons.
            Assert.Equal(EDialogButton.Close, ContinuationTaskUtil.GetSelectedButton(
                RobotServiceUtil.GetXMLSelializedString(typeof(ContinuationTask), task), null));
        }
    }
}
