/*
 * Turns log records into one-element XML strings. Each method writes a single element through an
 * XmlTextWriter backed by a StringBuilder, adds the timestamp in DateTimeFormat and whichever
 * attributes are non-null, then adds child elements or text and returns the buffered text. No
 * WriteStartDocument call is made, so each result has no XML declaration. DateTimeFormat is
 * instance state shared by every method, so changing it alters the timestamp text of every record
 * encoded afterwards.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Welbetor.LS.ICM.FrameWorkService
{
    /// <summary>
    /// ログオブジェクトをエンコードするクラス
    /// </summary>
    class LogObjectEncorder
    { /// <summary>
      /// 日時フォーマット文字列
      /// </summary>
      string dateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffzzz";

        /// <summary>
        /// 日時フォーマット文字列
        /// </summary>
        public string DateTimeFormat { get { return dateTimeFormat; } set { dateTimeFormat = value; } }

        /// <summary>
        /// Encodes an OperationLog as an OperationLog element with TimeStamp and Kind attributes
        /// and an optional Information child; the argument must be an OperationLog, since the
        /// as-cast gives null otherwise and the first member access then throws
        /// NullReferenceException.
        /// </summary>
        public string EncordOperationLog(object operationLogObj)
        {
            OperationLog log = operationLogObj as OperationLog;

            //ログ文字列
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The XmlTextWriter is nested inside the StringWriter so that disposing both flushes
            // every pending tag into sb before sb.ToString() runs after the block.
            using (StringWriter strwtr = new StringWriter(sb))
            using (XmlTextWriter xwtr = new XmlTextWriter(strwtr))
            {
                // Attributes must be written before any child element or text, because XmlWriter
                // throws InvalidOperationException for an attribute written once element content
                // has started; every method here keeps that order.
                xwtr.WriteStartElement("OperationLog");

                //TimeStamp属性
                xwtr.WriteAttributeString("TimeStamp", log.TimeStamp.ToString(DateTimeFormat));

                //Kind属性
                xwtr.WriteAttributeString("Kind", log.Kind.ToString());

                //Information
                if (log.Information != null)
                {
                    // WriteElementString escapes markup characters such as < and & in the text, so
                    // free-form information cannot break the record.
                    xwtr.WriteElementString("Information", log.Information);
                }

                xwtr.WriteEndElement();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Encodes a TraceLog as a TraceLog element whose Subsystem, SourceFile, ClassName and
        /// MethodName attributes appear only when set; the argument must be a TraceLog for the same
        /// as-cast reason.
        /// </summary>
        public string EncordTraceLog(object traceLogObj)
        {
            TraceLog log = traceLogObj as TraceLog;

            //ログ文字列
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (StringWriter strwtr = new StringWriter(sb))
            using (XmlTextWriter xwtr = new XmlTextWriter(strwtr))
            {
                xwtr.WriteStartElement("TraceLog");

                //TimeStamp属性
                xwtr.WriteAttributeString("TimeStamp", log.TimeStamp.ToString(DateTimeFormat));

                //Subsystem属性
                if (log.Subsystem != null)
                {
                    xwtr.WriteAttributeString("Subsystem", log.Subsystem);
                }

                //SourceFile属性
                if (log.SourceFileName != null)
                {
                    xwtr.WriteAttributeString("SourceFile", log.SourceFileName);
                }

                //ClassName属性
                if (log.ClassName != null)
                {
                    xwtr.WriteAttributeString("ClassName", log.ClassName);
                }

                //MethodName属性
                if (log.MethodName != null)
                {
                    xwtr.WriteAttributeString("MethodName", log.MethodName);
                }

                //Information
                if (log.Information != null)
                {
                    // Unlike the operation log, the information goes in as the element's own text
                    // rather than a child element.
                    xwtr.WriteValue(log.Information);
                }

                xwtr.WriteEndElement();
            }

            return sb.ToString();
        }


        /// <summary>
        /// Encodes a ComLog as a ComLog element with TimeStamp, optional Peer and Dir attributes,
        /// and the message as element text; the argument must be a ComLog.
        /// </summary>
        public string EncordCommunicationLog(object communicationLogObj)
        {
            ComLog log = communicationLogObj as ComLog;

            //ログ文字列
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (StringWriter strwtr = new StringWriter(sb))
            using (XmlTextWriter xwtr = new XmlTextWriter(strwtr))
            {
                xwtr.WriteStartElement("ComLog");

                //TimeStamp属性
                xwtr.WriteAttributeString("TimeStamp", log.TimeStamp.ToString(DateTimeFormat));

                //Peer属性
                if (log.Peer != null)
                {
                    // Peer is written through its ToString text, so its form depends on Peer's
                    // type.
                    xwtr.WriteAttributeString("Peer", log.Peer.ToString());
                }

                //Dir属性
                xwtr.WriteAttributeString("Dir", log.Direction.ToString());

                //Message
                xwtr.WriteValue(log.Message);

                xwtr.WriteEndElement();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Encodes a HandledException record with its timestamp, an optional InnerException child
        /// holding the whole exception chain, and an optional Information child.
        /// </summary>
        public string EncordHandledException(object handledExceptionObj)
        {
            HandledException log = handledExceptionObj as HandledException;

            //ログ文字列
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (StringWriter strwtr = new StringWriter(sb))
            using (XmlTextWriter xwtr = new XmlTextWriter(strwtr))
            {
                xwtr.WriteStartElement("HandledException");
                xwtr.WriteAttributeString("TimeStamp", log.TimeStamp.ToString(DateTimeFormat));

                //InnerException
                if (log.InnerException != null)
                {
                    StringBuilder innerEx = new StringBuilder();
                    // Walks from the record's exception down through each InnerException until
                    // null, appending each one's ToString on its own line; a chain of three nested
                    // exceptions gives three entries.
                    for (Exception ex = log.InnerException; ex != null; ex = ex.InnerException)
                    {
                        innerEx.AppendLine(ex.ToString());
                    }

                    xwtr.WriteElementString("InnerException", innerEx.ToString());
                }

                //Information
                if (log.Information != null)
                {
                    xwtr.WriteElementString("Information", log.Information);
                }

                xwtr.WriteEndElement();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Serializes an alarm to an element named after its kind (Alarm, Caution, Error,
        /// MaintenanceInfo) with the arranged message and action as child elements.
        /// </summary>
        public string EncordAlarm(AlarmBase alarm)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (StringWriter strwtr = new StringWriter(sb))
            using (XmlTextWriter xwtr = new XmlTextWriter(strwtr))
            {
                // The element name comes from the alarm's kind, so each kind produces a
                // differently named root element.
                xwtr.WriteStartElement(alarm.GetAlarmKind.ToString());
                xwtr.WriteAttributeString("Occurred", alarm.Occurred.ToString(DateTimeFormat));
                if (alarm.Info != null)
                {
                    // Code is written from Info, so an alarm with no Info carries no Code
                    // attribute.
                    xwtr.WriteAttributeString("Code", alarm.Info.Code.ToString());
                }
                if (alarm.CausedCommand != null)
                {
                    xwtr.WriteAttributeString("CausedCommand", alarm.CausedCommand);
                }
                if (alarm.Title != null)
                {
                    xwtr.WriteElementString("Title", alarm.Title);
                }
                if (alarm.ArengedMessage != null)
                {
                    xwtr.WriteElementString("Message", alarm.ArengedMessage);
                }
                if (alarm.ArengedAction != null)
                {
                    xwtr.WriteElementString("Action", alarm.ArengedAction);
                }
                xwtr.WriteEndElement();
            }

            return sb.ToString();
        }

    }
}
