/*
 * Defines two priority modes for selecting between alternatives.
 */
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    public enum PriorityMode
    {
        /// <summary>
        /// Declared first, so it is the default value zero.
        /// </summary>
        ZStakingPriority,
        ChannelPriority
    }
}
