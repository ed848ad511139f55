/*
 * Language setting whose selectable values are EN and JP, with EN as both the default and the
 * initial value, plus the culture name derived from the chosen value.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.Models
{
    public class UsingLanguage : Welbetor.LS.ICM.Models.ModelData.Primitive.EnumeratableSettingItemBase<string>
    {
        /// <summary>
        /// Each call builds a new instance, so changing one result does not affect another, and
        /// each SettingProvider starts with its own.
        /// </summary>
        public static UsingLanguage GenDefault()
        { 
            var value = "EN";
            return new UsingLanguage
            {
                Default = value,
                Value = value,
                SelectableValues = EnumeratValue<string>.GenValues(new List<string> { "EN", "JP" }),
                Attribute = new ItemAttr { Name = "UsingLanguage", Caption = "Language", Description = "Using Language" }
            };
        }

        /// <summary>
        /// 表示言語のカルチャ名(JP なら ja-JP、それ以外は en-US)
        /// </summary>
        public string CultureInfo => this.Value == "JP" ? "ja-JP" : "en-US";
    }
}
