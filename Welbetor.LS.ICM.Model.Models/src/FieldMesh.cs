/*
 * Attaches per-field data to Field objects from outside the Field type. FieldViewWrap keeps one
 * lazily created FieldMesh per Field in a static dictionary shared by the whole process, and
 * FieldStageWrap converts a field position into stage pulses using static offsets. A mesh stays in
 * the dictionary until RemoveMesh is called for its field. MicronParPulse starts at zero, so it
 * and the offsets must be set before any pulse is computed.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    public class FieldMesh
    {
        public int I { get; set; }
        public int J { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double RectSideX { get; set; }
        public double RectSideY { get; set; }

        public bool SelectedOn { get; set; }
        public bool ImagedOn { get; set; }
        public string FileName { get; set; }

        public Field Source { get; set; }
    }

    public static class FieldViewWrap
    {
        /// <summary>
        /// One static instance serves every extension call in the process.
        /// </summary>
        private static FieldMeshesContainer fieldMeshesContainer = new FieldMeshesContainer();

        public static int GetIndexI(this Field source)
        {
            // GetIndexI and GetIndexJ create a mesh when none exists, so a field never seen before
            // reports 0.
            return source.GetMesh().I;
        }

        public static int GetIndexJ(this Field source)
        {
            return source.GetMesh().J;
        }

        public static FieldMesh GetMesh(this Field source)
        {
            return fieldMeshesContainer.GetMeshFromField(source);
        }
        public static void RemoveMesh(this Field target)
        {
            fieldMeshesContainer.RemoveMesh(target);
        }
    }

    class FieldMeshesContainer
    {
        private Dictionary<Field, FieldMesh> fieldDic = new Dictionary<Field, FieldMesh>();

        public Dictionary<Field, FieldMesh> FieldDic
        {
            get { return this.fieldDic; }
            set { this.fieldDic = value; }
        }

        public FieldMesh GetMeshFromField(Field field)
        {
            // The first request for a field creates and stores a mesh holding only Source, and
            // later requests return that same instance. Lookup uses Field's own equality.
            if (FieldDic.ContainsKey(field))
            {
                return FieldDic[field];
            }

            FieldMesh retmesh = new FieldMesh()
            {
                Source = field
            };
            FieldDic[field] = retmesh;

            return retmesh;
        }

        public void RemoveMesh(Field field)
        {
            // Removing a field that has no mesh does nothing.
            if (FieldDic.ContainsKey(field))
            {
                FieldDic.Remove(field);
            }
        }
        
    }

    public static class FieldStageWrap
    {
        static private Coord fieldCenter_mm = new Coord();
        static private Coord wellCenter_mm = new Coord();
        static private Coord stageCenter_mm = new Coord();
        static private Coord currentLensXYAdjustment_um = new Coord();
        static private Coord stageCenterOffset_um = new Coord();

        static public ZSetting ZSetting { get; set; }
        /// <summary>
        /// Must be non-zero before GetStageX_pulse or GetStageY_pulse runs; at the default 0 the
        /// decimal division throws DivideByZeroException.
        /// </summary>
        static public decimal MicronParPulse { get; set; }
        #region 画像情報にも、パルス情報のみを記録したい
        // 大外の入れ物 wellのX-Y
        static public Coord FieldCenterOffset_mm
        {
            get { return fieldCenter_mm; }
            set { fieldCenter_mm = value; }
        }

        // 中間の入れ物 wellのX-Y
        static public Coord WellCenterOffset_mm
        {
            get { return wellCenter_mm; }
            set { wellCenter_mm = value; }
        }

        // ステージ中心情報 microscopeのX-Y
        static public Coord StageCenter_mm
        {
            get { return stageCenter_mm; }
            set { stageCenter_mm = value; }
        }

        // 現在のレンズに応じて、X-Y調整する分
        static public Coord CurrentLensXYAdjustment_um
        {
            get { return currentLensXYAdjustment_um; }
            set { currentLensXYAdjustment_um = value; }
        }

        static public Coord StageCenterOffset_um
        {
            get { return stageCenterOffset_um; }
            set { stageCenterOffset_um = value; }
        }
        #endregion


        static public int GetStageX_pulse(this Field source)
        {
            // Converts the stage centre, field and well offsets from mm to µm, adds the lens and
            // stage-centre adjustments already in µm and the field's own X, divides by µm per
            // pulse, and adds 0.5 before truncation. For example, 1250 µm at 0.1 µm per pulse
            // gives 12500.5, which becomes 12500.
            return (int)((source.X + StageCenter_mm.X * 1000 + FieldCenterOffset_mm.X * 1000 + WellCenterOffset_mm.X * 1000 + CurrentLensXYAdjustment_um.X + StageCenterOffset_um.X) / MicronParPulse + 0.5M);
        }

        static public int GetStageY_pulse(this Field source)
        {
            // Same sum and rounding as GetStageX_pulse, using the Y components.
            return (int)((source.Y + StageCenter_mm.Y * 1000 + FieldCenterOffset_mm.Y * 1000 + WellCenterOffset_mm.Y * 1000 + CurrentLensXYAdjustment_um.Y + StageCenterOffset_um.Y) / MicronParPulse + 0.5M);
        }
    }
}
