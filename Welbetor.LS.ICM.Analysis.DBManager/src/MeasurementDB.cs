/*
 * Stores measurement results in SQLite and queries them: one imaging point table keyed by ID, plus
 * feature tables whose rows carry a WellDataID pointing back to an imaging point. Initialize has
 * to create the tables before any insert or query can reach them. InsertFeatureData writes a point
 * and then its feature rows, reusing the key the first insert returns, and GetImagingPointKey
 * finds a point's key again from its column values. The select and count methods filter imaging
 * points by well column, row, area, field, z and time. They then keep only the feature rows whose
 * WellDataID is in that set, through an IN subquery. All SQL text, execution and transactions go
 * through helpers inherited from the base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Welbetor.LS.ICM.Analysis.DBManager.Basic;
using BasicSQLite = Welbetor.LS.ICM.Analysis.DBManager.Basic.SQLite;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
    /// <summary>
    /// Holds no fields of its own; every query is built and run through base helpers, so all state
    /// such as the connection and any open transaction lives in the base class.
    /// </summary>
    internal class MeasurementDB : BasicSQLite
    {
        /// <summary>
        /// The imaging point table is created first, and then one feature table for each object
        /// name.
        /// </summary>
        public void Initialize(List<string> objectNames)
        {
            CreateTable(ImagingPointData.GetDefaultStructure());
            foreach (string name in objectNames)
            {
                // The insert, select and count methods later reach these tables through
                // FeatureData.CreateObjectTableName with the same object name, so objectNames must
                // cover every name those methods will be given.
                CreateTable(FeatureData.CreateStructure(name));
            }
        }

        public void InsertFeatureData(ImagingPointData point, string objectName, Dictionary<string, Array> featureValueDic)
        {
            // The imaging point and its feature rows are inserted in one transaction, so the
            // feature rows can reference the ID the point insert just produced.
            base.BeginTransaction();
            {
                long wellDataID = 0;
                // wellDataID receives the new imaging point's key, which links every feature row
                // below to that point.
                base.Insert(ImagingPointData.Table_Name, point.GetColumnValue(), ref wellDataID);

                // Maps the object name to the same per-object table that Initialize created for
                // it.
                var objTableName = FeatureData.CreateObjectTableName(objectName);
                var objColDic = new Dictionary<string, object>();
                // objColDic holds the columns that all inserted feature rows share, here only the
                // link to the new point; featureValueDic supplies the feature columns themselves
                // as arrays.
                objColDic.Add(FeatureData.CNWellDataID, wellDataID);
                base.Insert(objTableName, objColDic, featureValueDic);
            }
            // Commit is reached only after both inserts have returned, so the point and its
            // features are committed together.
            base.Commit();
        }

        /// <summary>
        /// Returns null when no row matches, when the select gives no table, or when the matching
        /// ID is DBNull.
        /// </summary>
        public long? GetImagingPointKey(ImagingPointData point)
        {
            DataTable tb;
            // Every column GetColumnValue returns becomes an AND condition, so only an exact match
            // on those values is found. Only the first matching row's ID is returned.
            var where = base.CreateSelectWhere(point.GetColumnValue(), ColumnConnectionEnum.AND);
            // Only the ID column is requested, so the value is read at column index 0; the
            // ordering argument is null, so no ORDER BY is requested.
            base.Select(ImagingPointData.Table_Name, out tb, new List<string>() { ImagingPointData.CNID }, where, null);
            long? id = null;
            if (tb != null)
            {
                {
                    if (tb.Rows.Count > 0 && tb.Rows[0][0] != DBNull.Value)
                    {
                        // The cast expects the key as a 64-bit integer, the type
                        // System.Data.SQLite returns for integer columns.
                        id = (long)tb.Rows[0][0];
                    }
                }
                tb.Dispose();
            }
            return id;
        }

        /// <summary>
        /// Returns an empty list, not null, when the select yields no table or no rows.
        /// </summary>
        public List<FeatureData> SelectFeatureData(int? col, int? row, int? area, int? field, int? z, int? time, string objectName)
        {
            StringBuilder strb = new StringBuilder();
            // Builds "WellDataID IN (SELECT ID FROM the imaging point table WHERE ...)" so only
            // features of matching imaging points are returned. A null argument adds no condition,
            // so it matches any value.
            strb.Append(FeatureData.CNWellDataID);
            // The enum's name is written as the SQL keyword, so the text so far reads WellDataID
            // column, then IN and an opening parenthesis.
            strb.Append(" " + SelectColumnValue.ConditionEnum.IN.ToString() + " (");
            List<IColumnValue> imagingPointCol = new List<IColumnValue>();
            {
                // Example: with col 3, z 2 and the rest null, the list holds two entries,
                // CNWellColumn with 3 and CNZIndex with 2, which are joined with AND.
                if (col != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellColumn, col.Value));
                if (row != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellRow, row.Value));
                if (area != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNArea, area.Value));
                if (field != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNFieldIndex, field.Value));
                if (z != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNZIndex, z.Value));
                if (time != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNTimePoint, time.Value));
            }
            // Built even when every argument is null, unlike CountObjectData, which drops the IN
            // clause in that case.
            var imagingPointWhere = base.CreateSelectWhere(imagingPointCol, ColumnConnectionEnum.AND);

            TableStructure imagingPointTable = ImagingPointData.GetDefaultStructure();
            {
                // The subquery selects only the imaging point ID column with the filter above and
                // no ordering; its text is embedded inline and closed with the parenthesis
                // appended next.
                string imagingPointSelect = base.CreateSelectStr(imagingPointTable.TableName, new List<string>() { ImagingPointData.CNID }, imagingPointWhere, null);
                strb.Append(imagingPointSelect + ")");
            }

            DataTable table;
            // Rows come back ordered by feature ID.
            base.Select(FeatureData.CreateObjectTableName(objectName), out table, null, strb.ToString(), new List<string>() { FeatureData.CNID });

            var ret = new List<FeatureData>();
            if (table != null)
            {
                foreach (DataRow item in table.Rows)
                {
                    FeatureData data = new FeatureData();
                    // Each DataRow is copied into its own FeatureData through SetDataRow, so the
                    // results stay usable after the table is disposed.
                    data.SetDataRow(item);
                    ret.Add(data);
                }
            }
            // The null-conditional call covers the case where Select produced no table.
            table?.Dispose();
            return ret;
        }



        /// <summary>
        /// Uses the same imaging point filter as SelectFeatureData, but returns how many matching
        /// rows the object's feature table holds instead of the rows.
        /// </summary>
        public int CountObjectData(int? col, int? row, int? area, int? field, int? z, int? time, string objectName)
        {


            StringBuilder strb = new StringBuilder();
            strb.Append(FeatureData.CNWellDataID);
            strb.Append(" " + SelectColumnValue.ConditionEnum.IN.ToString() + " (");
            // The conditions are gathered first so their count can decide below whether a subquery
            // is written at all.
            List<IColumnValue> imagingPointCol = new List<IColumnValue>();
            {
                if (col != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellColumn, col.Value));
                if (row != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellRow, row.Value));
                if (area != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNArea, area.Value));
                if (field != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNFieldIndex, field.Value));
                if (z != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNZIndex, z.Value));
                if (time != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNTimePoint, time.Value));
            }

            // With no filter the IN clause is dropped entirely, so every object row is counted.
            if (imagingPointCol.Count > 0)
            {
                var imagingPointWhere = base.CreateSelectWhere(imagingPointCol, ColumnConnectionEnum.AND);
                TableStructure imagingPointTable = ImagingPointData.GetDefaultStructure();
                string imagingPointSelect = base.CreateSelectStr(imagingPointTable.TableName, new List<string>() { ImagingPointData.CNID }, imagingPointWhere, null);
                strb.Append(imagingPointSelect + ")");
            }
            else
            {
                // Clears the unfinished "IN (" prefix, which would not be valid on its own.
                strb.Clear();
            }





            DataTable table;
            base.BeginTransaction();
            // Selects the single expression Count over the ID column with no ordering, so the
            // result is one row with one column, read at index 0 below.
            base.Select(FeatureData.CreateObjectTableName(objectName), out table, new List<string>() { "Count(" + FeatureData.CNID + ")" }, strb.ToString(), null);
            base.Commit();

            int retCount = 0;
            if (table != null)
            {
                // COUNT returns a long in SQLite, which is narrowed to int.
                retCount = table.Rows.Count > 0 && table.Rows[0][0] == DBNull.Value ? 0 : (int)((long)table.Rows[0][0]);
                table.Dispose();
            }
            return retCount;
        }




        /// <summary>
        /// Same filter as SelectFeatureData, but it reads the fixed NFKB feature table instead of
        /// one named by an object.
        /// </summary>
        public List<FeatureData_NFKB> SelectFeatureDataNFKB(int? col, int? row, int? area, int? field, int? z, int? time)
        {

            StringBuilder strb = new StringBuilder();
            strb.Append(FeatureData.CNWellDataID);
            strb.Append(" " + SelectColumnValue.ConditionEnum.IN.ToString() + " (");
            List<IColumnValue> imagingPointCol = new List<IColumnValue>();
            {
                if (col != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellColumn, col.Value));
                if (row != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellRow, row.Value));
                if (area != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNArea, area.Value));
                if (field != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNFieldIndex, field.Value));
                if (z != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNZIndex, z.Value));
                if (time != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNTimePoint, time.Value));
            }
            // As in SelectFeatureData, the condition is built even when all arguments are null.
            var imagingPointWhere = base.CreateSelectWhere(imagingPointCol, ColumnConnectionEnum.AND);

            TableStructure imagingPointTable = ImagingPointData.GetDefaultStructure();
            {
                string imagingPointSelect = base.CreateSelectStr(imagingPointTable.TableName, new List<string>() { ImagingPointData.CNID }, imagingPointWhere, null);
                strb.Append(imagingPointSelect + ")");
            }

            DataTable table;
            // The table name is the fixed FeatureData_NFKB.Table_Name, and rows are ordered by
            // that table's own ID column.
            base.Select(FeatureData_NFKB.Table_Name, out table, null, strb.ToString(), new List<string>() { FeatureData_NFKB.CNID });

            var ret = new List<FeatureData_NFKB>();
            if (table != null)
            {
                foreach (DataRow item in table.Rows)
                {
                    // Each row becomes a FeatureData_NFKB filled through SetDataRow before the
                    // table is disposed.
                    FeatureData_NFKB data = new FeatureData_NFKB();
                    data.SetDataRow(item);
                    ret.Add(data);
                }
            }
            table?.Dispose();
            return ret;
        }

        /// <summary>
        /// Same query as SelectFeatureDataNFKB, but returns the rows as a list of object.
        /// </summary>
        public List<object> SelectFeatureDataNFKBObject(int? col, int? row, int? area, int? field, int? z, int? time)
        {

            StringBuilder strb = new StringBuilder();
            strb.Append(FeatureData.CNWellDataID);
            strb.Append(" " + SelectColumnValue.ConditionEnum.IN.ToString() + " (");
            List<IColumnValue> imagingPointCol = new List<IColumnValue>();
            {
                if (col != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellColumn, col.Value));
                if (row != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNWellRow, row.Value));
                if (area != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNArea, area.Value));
                if (field != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNFieldIndex, field.Value));
                if (z != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNZIndex, z.Value));
                if (time != null) imagingPointCol.Add(new ColumnValue(ImagingPointData.CNTimePoint, time.Value));
            }
            // The filter text is built exactly as in SelectFeatureDataNFKB, so both methods return
            // the same rows in the same order.
            var imagingPointWhere = base.CreateSelectWhere(imagingPointCol, ColumnConnectionEnum.AND);

            TableStructure imagingPointTable = ImagingPointData.GetDefaultStructure();
            {
                string imagingPointSelect = base.CreateSelectStr(imagingPointTable.TableName, new List<string>() { ImagingPointData.CNID }, imagingPointWhere, null);
                strb.Append(imagingPointSelect + ")");
            }

            DataTable table;
            base.Select(FeatureData_NFKB.Table_Name, out table, null, strb.ToString(), new List<string>() { FeatureData_NFKB.CNID });

            var ret = new List<object>();
            if (table != null)
            {
                foreach (DataRow item in table.Rows)
                {
                    FeatureData_NFKB data = new FeatureData_NFKB();
                    data.SetDataRow(item);
                    // The elements are FeatureData_NFKB instances typed as object, so callers must
                    // cast them back to reach their fields.
                    ret.Add(data);
                }
            }
            table?.Dispose();
            return ret;
        }

    }
}
