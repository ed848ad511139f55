using Welbetor.LS.ICM.FrameWorkService;
using Xunit;

namespace ICM.Tests.FrameWorkService
{
    public class AlarmTests
    {
        [Fact]
        public void ArrangedTexts_FillTheDefinedFormatsWithTheArguments()
        {
            var alarm = new Caution
            {
                Info = new AlarmInfo { Code = 1, Message = "File {0} not found.", Action = "Copy {0} to {1}." },
                MsgArgs = new[] { "a.xml" },
                ActArgs = new[] { "a.xml", "C:\\x" },
            };

            Assert.Equal("File a.xml not found.", alarm.ArengedMessage);
            Assert.Equal("Copy a.xml to C:\\x.", alarm.ArengedAction);
            Assert.Equal(EAlarmKind.Caution, alarm.GetAlarmKind);
        }

        [Fact]
        public void ArrangedTexts_WithoutArgumentsAreTheDefinedTexts()
        {
            var alarm = new AlarmBase { Info = new AlarmInfo { Message = "Keep {0} as is.", Action = null } };

            Assert.Equal("Keep {0} as is.", alarm.ArengedMessage);
            Assert.Null(alarm.ArengedAction);
        }
    }
}
