/*
 * Keeps analysis feature data in SQLite. Initialize runs one transaction that builds seven fixed
 * metadata tables (DBInfo, TableInfo, ColumnInfo, LinkInfo, ContainerInfo, WellInfo, ReagentInfo),
 * then the object and link data tables derived from the analysis protocol, then the
 * WellTimeDataStatistics table, registering each in TableInfo and ColumnInfo. Reads build their
 * column lists from the metadata classes and use conditions that can hold subqueries on WellInfo
 * or TableInfo. Several list readers load a DataTable while a transaction is open and stream
 * through a data reader otherwise. Write methods report failure through ResultObj, and read
 * methods throw an Exception when their select fails. CalcTimeSTAData aggregates object rows into
 * one statistics row per well and time point, and RemoveNoLinkObject deletes objects whose link
 * columns are all -1.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Data.Common;

using Welbetor.LS.ICM.Analysis.DBManager.Basic;
using BasicSQLite = Welbetor.LS.ICM.Analysis.DBManager.Basic.SQLite;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Analysis.DBManager
{
  /// <summary>Feature-extracted data database</summary>
  internal class FeatureDataBase : BasicSQLite
  {
    #region Initialize

    /// <summary>
    /// Derives the object tables, link tables, LinkInfo rows and statistics columns from the
    /// protocol. Only the two creation steps called by Initialize use it.
    /// </summary>
    private VariableTableStructManager variableTableStructManager = new VariableTableStructManager();


    /// <summary>processing after CreateDataBase</summary>
    public ResultObj Initialize(AnalysisProtocol protocol, List<GroupFunctionType> functionList)
    {
      // Result starts true. Only the catch turns it false, so an exception from any step, whether
      // a CREATE, an INSERT or a metadata select, marks the whole initialization as failed.
      ResultObj returnResult = new ResultObj() { Result = true };

      // Every creation step shares this one transaction, so a failure at any point undoes every
      // table and row created before it, and no half-built schema is left.
      BeginTransaction();

      try
      {
        // The fixed tables must exist first, because each later step inserts rows into TableInfo
        // and ColumnInfo.
        this.CreateDefaultTables();

        // Each fixed table gets a TableInfo row here. The generated ids are not read back, unlike
        // the data-table inserts, which keep theirs for ColumnInfo.
        this.AddDefaultTableInfo();

        // Column metadata for the fixed tables. Unlike the data-table calls below, no TableInfo id
        // is passed to GetColumnsInfo here.
        this.AddDefaultColumnInfo();

        // Creates one table per object and per object link named in the protocol. Each gets a
        // TableInfo row and its ColumnInfo rows, followed by the LinkInfo rows.
        CreateAndAddObjectDataTables(protocol);

        // The statistics table must come after the object tables, because its columns are read
        // back from the ObjectData metadata just inserted.
        CreateAndAddSTATable(functionList);

        // Reached only when every step returned without throwing.
        this.Commit();
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;

        // Undoes every CREATE and INSERT since BeginTransaction. The caller still receives the
        // ResultObj with the exception rather than a throw.
        this.Rollback();
      }

      // Set on both paths, after either the commit or the rollback.
      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }


    /// <summary>Create default tables</summary>
    private void CreateDefaultTables()
    {
      // These seven tables must match the seven registered in AddDefaultTableInfo and
      // AddDefaultColumnInfo. A fixed table added to one list needs adding to the other two, or it
      // has no metadata rows.
      this.CreateTable(DBInfo.GetTableStructure());

      this.CreateTable(TableInfo.GetTableStructure());

      this.CreateTable(ColumnInfo.GetTableStructure());

      this.CreateTable(LinkInfo.GetTableStructure());

      this.CreateTable(ContainerInfo.GetTableStructure());

      this.CreateTable(WellInfo.GetTableStructure());

      this.CreateTable(ReagentInfo.GetTableStructure());
    }


    /// <summary>Add default table information</summary>
    private void AddDefaultTableInfo()
    {
      // Each row comes from the class's static GetTableInfo. Its id is generated by the database
      // and is not needed here.
      this.Insert("TableInfo", DBInfo.GetTableInfo().GetColumnValue());

      this.Insert("TableInfo", TableInfo.GetTableInfo().GetColumnValue());

      this.Insert("TableInfo", ColumnInfo.GetTableInfo().GetColumnValue());

      this.Insert("TableInfo", LinkInfo.GetTableInfo().GetColumnValue());

      this.Insert("TableInfo", ContainerInfo.GetTableInfo().GetColumnValue());

      this.Insert("TableInfo", WellInfo.GetTableInfo().GetColumnValue());

      this.Insert("TableInfo", ReagentInfo.GetTableInfo().GetColumnValue());
    }


    /// <summary>Add default column information</summary>
    private void AddDefaultColumnInfo()
    {
      // One ColumnInfo row per described column. A failing insert throws out through AddColumnInfo
      // to Initialize, which rolls back.
      this.AddColumnInfo(DBInfo.GetColumnsInfo());

      this.AddColumnInfo(TableInfo.GetColumnsInfo());

      this.AddColumnInfo(ColumnInfo.GetColumnsInfo());

      this.AddColumnInfo(LinkInfo.GetColumnsInfo());

      this.AddColumnInfo(ContainerInfo.GetColumnsInfo());

      this.AddColumnInfo(WellInfo.GetColumnsInfo());

      this.AddColumnInfo(ReagentInfo.GetColumnsInfo());
    }


    /// <summary>Create and add ObjectData tables</summary>
    private void CreateAndAddObjectDataTables(AnalysisProtocol protocol)
    {
      // All three collections used below come from this one result: object tables keyed by name,
      // link tables, and LinkInfo rows.
      var tables = this.variableTableStructManager.GetTablesAndFeatures(protocol.FeatureSetting, protocol.ObjectLinkSetting, protocol.ObjectDetectSettingList);

      // No feature tables means no object or link tables. The statistics table is still created
      // afterward.
      if (tables == null)
        return;


      // One object data table per entry. The entry's key feeds both the table structure and the
      // TableInfo row, and the name registered is the one CreateTable actually used.
      foreach (var table in tables.TableNameKeyTablesAddInfo)
      {
        var ts = ObjectData.GetTableStructure(table.Key, table.Value.FeatureList);

        this.CreateTable(ts);


        // -1 is only a starting value. The ref overload of Insert replaces it with the id of the
        // new TableInfo row.
        long id = -1;

        this.Insert("TableInfo", ObjectData.GetTableInfo(ts.TableName, table.Value.Caption, table.Key).GetColumnValue(), ref id);

        // The id, narrowed to int, becomes the table id of every ColumnInfo row.
        // GetColumnInfo(tableName, ...) later finds these columns through this id by a subquery on
        // TableInfo.Name.
        this.AddColumnInfo(ObjectData.GetColumnsInfo((int)id, table.Value.FeatureList));
      }


      // Link tables follow the same create, register and describe pattern, with link node columns
      // in place of feature columns.
      foreach (var table in tables.ObjectLinkTablesAddInfoList)
      {
        var ts = ObjectLinkData.GetTableStructure(table.Key, table.Value.LinkNodeInfoList);

        this.CreateTable(ts);


        long id = -1;

        // The link table's own TableInfo id is used for its column rows, keeping them apart from
        // the object table's columns.
        this.Insert("TableInfo", ObjectLinkData.GetTableInfo(ts.TableName, table.Value.TableCaption, table.Key).GetColumnValue(), ref id);

        this.AddColumnInfo(ObjectLinkData.GetColumnsInfo((int)id, table.Value.LinkNodeInfoList));
      }


      // LinkInfo rows are written after every link table exists. RemoveNoLinkObject later groups
      // them by ObjectLinkTableName and looks up each link column they name.
      foreach (var source in tables.LinkInfoList)
      {
        this.Insert("LinkInfo", source.GetColumnValue());
      }
    }


    /// <summary>Add STA table</summary>
    private void CreateAndAddSTATable(List<GroupFunctionType> functionList)
    {
      // Reads back the object tables registered moments ago in the same transaction, matched by
      // the OriginalType text of ObjectData.
      List<TableInfo> objectTables = this.GetTableInfo(EOriginalTableType.ObjectData);

      Dictionary<TableInfo, List<ColumnInfo>> tableColumns = new Dictionary<TableInfo, List<ColumnInfo>>();


      foreach (var table in objectTables)
      {
        // The manager receives each object table's full column list to pick statistics sources
        // from.
        List<ColumnInfo> columns = this.GetColumnInfo(table.Name, false);

        tableColumns.Add(table, columns);
      }


      // Runs even when no object tables were created, because the object-table step returns early
      // only for itself. The statistics table is then made from whatever this returns for an empty
      // dictionary.
      var timeFeatureColumns = this.variableTableStructManager.GetSTATimeFeatureColumns(tableColumns, functionList);

      var tableStructure = TimeSTAData.GetTableStructure(timeFeatureColumns);

      this.CreateTable(tableStructure);


      // Replaced by the new TableInfo id, so the statistics columns registered below belong to
      // this table's row.
      long id = -1;

      this.Insert("TableInfo", TimeSTAData.GetTableInfo().GetColumnValue(), ref id);

      this.AddColumnInfo(TimeSTAData.GetColumnsInfo((int)id, timeFeatureColumns));
    }


    /// <summary>Add ColumnInfo</summary>
    private void AddColumnInfo(List<ColumnInfo> list)
    {
      // Inserts one row per item. An exception stops the loop part way and propagates to the
      // caller. Under Initialize that means a rollback.
      foreach (var item in list)
      {
        this.Insert("ColumnInfo", item.GetColumnValue());
      }
    }
    #endregion


    #region Setting Table

    #region DBInfo

    /// <summary>Get DB information</summary>
    public DBInfo GetDBInfo()
    {
      DBInfo info = null;

      DataTable dt;
      // No column list or condition, so the whole DBInfo table is read.
      var result = this.Select("DBInfo", out dt);

      if (result)
      {
        // GetInstance builds one DBInfo from the table. A null result is treated below exactly
        // like a failed select.
        info = DBInfo.GetInstance(dt);

        dt.Dispose();
      }

      // Throws both when the select fails and when no DBInfo could be built, so callers never
      // receive null.
      if (!result || info == null)
      {
        throw new Exception("DBInfo table select error.");
      }

      return info;
    }


    /// <summary>Set DB information</summary>
    public ResultObj SetDBInfo(DBInfo info)
    {
      ResultObj returnResult = new ResultObj() { Result = true };

      try
      {
        // DBInfo holds a single row. Old rows are deleted before the insert, with no transaction
        // here, so a failed insert can leave the table empty.
        this.DeleteAllData("DBInfo");
        // The cast selects the overload that takes static values plus per-column arrays. Null
        // means no static values, and every inserted value comes from GetDBInsertValue.
        this.Insert("DBInfo", (Dictionary<string, object>)null, info.GetDBInsertValue());
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      // DateTime.Now converts implicitly to DateTimeOffset with the local offset.
      returnResult.ReturnTime = DateTime.Now;

      return returnResult;
    }
    #endregion


    #region TableInfo

    /// <summary>Get table information</summary>
    public List<TableInfo> GetTableInfo()
    {
      // The select lists only the columns TableInfo's own metadata describes, so a column absent
      // from that metadata is never read.
      var columns = TableInfo.GetColumnsInfo();

      List<string> columnList = new List<string>();

      foreach (var item in columns)
      {
        columnList.Add(item.Name);
      }

      // No condition, so every registered table, fixed or data, is returned.
      return this.GetTableInfoList(columnList, null);
    }


    /// <summary>Get table information</summary>
    internal List<TableInfo> GetTableInfo(EOriginalTableType type)
    {
      // Matches the enum's name text, which is the form OriginalType holds. Aliases such as Object
      // share ObjectData's value and pass as the same argument.
      var where = TableInfo.COriginalType.ToColumnValue(type.ToString());

      var columns = TableInfo.GetColumnsInfo();

      List<string> columnList = new List<string>();

      foreach (var item in columns)
      {
        columnList.Add(item.Name);
      }

      return this.GetTableInfoList(columnList, base.CreateSelectWhere(where, ColumnConnectionEnum.AND));
    }


    /// <summary>Get table information by ID</summary>
    internal TableInfo GetTableInfo(int id)
    {
      var where = TableInfo.CID.ToColumnValue(id);

      DataTable dt;
      // A null column list selects every column. This lookup always loads a DataTable, whether or
      // not a transaction is open.
      var result = this.Select("TableInfo", out dt, null, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), null);

      TableInfo info = null;

      // A missing id, or more than one match, returns null. Only a failed select throws.
      if (result && dt.Rows.Count == 1)
      {
        info = TableInfo.GetInstance(dt.Rows[0]);
      }

      if (!result)
      {
        throw new Exception("TableInfo table select error.");
      }

      if (dt != null)
      {
        dt.Dispose();
      }

      return info;
    }


    /// <summary>Get table information</summary>
    private List<TableInfo> GetTableInfoList(List<string> columnList, string whereStr)
    {
      // Only a null list counts as failure, so a successful select that finds nothing is returned
      // to the caller as is.
      List<TableInfo> tableInfoList = null;

      // Inside a transaction the rows are loaded into a DataTable. Outside one, a data reader is
      // used, and it is closed before returning.
      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select("TableInfo", out dt, columnList, whereStr, null);

        if (result)
        {
          tableInfoList = TableInfo.GetInstance(dt);

          dt.Dispose();
        }

        if (!result || tableInfoList == null)
        {
          throw new Exception("TableInfo table select error.");
        }
      }
      else
      {
        // The reader streams rows. GetInstance consumes it fully before it is closed and disposed
        // here.
        var reader = this.Select("TableInfo", columnList, whereStr, null);

        tableInfoList = TableInfo.GetInstance(reader);

        reader.Close();
        reader.Dispose();

        if (tableInfoList == null)
        {
          throw new Exception("TableInfo table select error.");
        }
      }

      return tableInfoList;
    }
    #endregion


    #region ColumnInfo

    /// <summary>Get column information</summary>
    public List<ColumnInfo> GetColumnInfo(string tableName, bool isFeature)
    {
      // Column rows are matched by a TableID equal to the id of the TableInfo row named tableName,
      // which is built as a subquery. A name with no TableInfo row matches no columns.
      List<IColumnValue> where = new List<IColumnValue>()
      {
        new SelectColumnValue(ColumnInfo.CTableID.Name,
                              new RelationCondition()
                              {
                                TableName = "TableInfo",
                                RelationColumn = TableInfo.CID.Name,
                                Conditions = new List<IColumnValue>() { TableInfo.CName.ToColumnValue(tableName) },
                                Connection = ColumnConnectionEnum.AND,
                              },
                              ColumnInfo.CTableID.DataType,
                              SelectColumnValue.ConditionEnum.Equal),
      };

      // The feature filter is added only for true. False returns all columns of the table, not
      // just the non-feature ones.
      if (isFeature)
      {
        where.Add(ColumnInfo.CIsFeature.ToColumnValue(isFeature));
      }


      // Reads every column ColumnInfo's own metadata describes.
      var columns = ColumnInfo.GetColumnsInfo();

      List<string> columnList = new List<string>();

      foreach (var item in columns)
      {
        columnList.Add(item.Name);
      }

      return this.GetColumnInfo(columnList, base.CreateSelectWhere(where, ColumnConnectionEnum.AND));
    }


    /// <summary>Get column information</summary>
    private List<ColumnInfo> GetColumnInfo(List<string> columnList, string whereStr)
    {
      List<ColumnInfo> returnResult = null;

      // The same DataTable-or-reader choice as the TableInfo list. In both branches only a null
      // list from GetInstance is an error.
      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select("ColumnInfo", out dt, columnList, whereStr, null);

        if (result)
        {
          returnResult = ColumnInfo.GetInstance(dt);

          dt.Dispose();
        }

        if (!result || returnResult == null)
        {
          throw new Exception("ColumnInfo table select error.");
        }
      }
      else
      {
        var reader = this.Select("ColumnInfo", columnList, whereStr, null);

        returnResult = ColumnInfo.GetInstance(reader);

        reader.Close();
        reader.Dispose();

        if (returnResult == null)
        {
          throw new Exception("WellInfo table select error.");
        }
      }

      return returnResult;
    }
    #endregion


    #region ContainerInfo

    /// <summary>Get container information</summary>
    public List<ContainerInfo> GetContainer()
    {
      // No condition, so every container is returned.
      var columns = ContainerInfo.GetColumnsInfo();

      List<string> columnList = new List<string>();

      foreach (var item in columns)
      {
        columnList.Add(item.Name);
      }

      return this.GetContainerInfo(columnList, null);
    }


    /// <summary>Get container information</summary>
    public ContainerInfo GetContainer(int id)
    {
      // Yields null when no row, or more than one row, carries this id. It throws only when the
      // select itself reports failure.
      var where = new List<IColumnValue>()
      {
        ContainerInfo.CID.ToColumnValue(id),
      };


      DataTable dt;
      var result = this.Select("ContainerInfo", out dt, null, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), null);

      ContainerInfo info = null;

      if (result && dt.Rows.Count == 1)
      {
        info = ContainerInfo.GetInstance(dt.Rows[0]);
      }

      if (!result)
      {
        throw new Exception("ContainerInfo table select error.");
      }

      if (dt != null)
      {
        dt.Dispose();
      }

      return info;
    }


    /// <summary>Get container information</summary>
    private List<ContainerInfo> GetContainerInfo(List<string> columnList, string whereStr)
    {
      List<ContainerInfo> returnResult = null;

      // The same transaction-dependent choice between a DataTable and a reader as the other list
      // readers.
      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select("ContainerInfo", out dt, columnList, whereStr, null);

        if (result)
        {
          returnResult = ContainerInfo.GetInstance(dt);

          dt.Dispose();
        }

        if (!result || returnResult == null)
        {
          throw new Exception("ContainerInfo table select error.");
        }
      }
      else
      {
        var reader = this.Select("ContainerInfo", columnList, whereStr, null);

        returnResult = ContainerInfo.GetInstance(reader);

        reader.Close();
        reader.Dispose();

        if (returnResult == null)
        {
          throw new Exception("ContainerInfo table select error.");
        }
      }

      return returnResult;
    }


    /// <summary>Set container information</summary>
    public ResultObj SetContainer(ContainerInfo info)
    {
      ResultObj returnResult = new ResultObj() { Result = true };


      // The ref Insert overwrites this with the new row id. If the insert throws, AutoSetID is
      // never assigned and stays null.
      long autoSetID = -1;

      try
      {
        this.Insert("ContainerInfo", info.GetColumnValue(), ref autoSetID);
        returnResult.AutoSetID = autoSetID;
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      returnResult.ReturnTime = DateTime.Now;

      return returnResult;
    }
    #endregion


    #region ReagentInfo

    /// <summary>Get reagent information</summary>
    public List<ReagentInfo> GetReagent(int measurementID)
    {
      // Matching with IN lets a measurement with several wells return the reagents of all of them
      // in one query.
      List<IColumnValue> where = new List<IColumnValue>()
      {
        // Reagents are selected through the wells of the measurement and ordered by well id.
        new SelectColumnValue(ReagentInfo.CWellID.Name,
                              new RelationCondition()
                              {
                                TableName = "WellInfo",
                                RelationColumn = WellInfo.CID.Name,
                                Conditions = new List<IColumnValue>() { WellInfo.CMeasurementID.ToColumnValue(measurementID) },
                                Connection = ColumnConnectionEnum.AND,
                              },
                              ReagentInfo.CWellID.DataType,
                              SelectColumnValue.ConditionEnum.IN),
      };


      // Every ReagentInfo metadata column is selected.
      var columns = ReagentInfo.GetColumnsInfo();

      List<string> columnList = new List<string>();

      foreach (var item in columns)
      {
        columnList.Add(item.Name);
      }

      return this.GetReagentInfo(columnList, base.CreateSelectWhere(where, ColumnConnectionEnum.AND));
    }


    /// <summary>Get reagent information</summary>
    private List<ReagentInfo> GetReagentInfo(List<string> columnList, string whereStr)
    {
      List<ReagentInfo> returnResult = null;

      // Both branches pass the same WellID ordering, so the result order does not depend on the
      // transaction state.
      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select("ReagentInfo", out dt, columnList, whereStr, new List<string>() { ReagentInfo.CWellID.Name });

        if (result)
        {
          returnResult = ReagentInfo.GetInstance(dt);

          dt.Dispose();
        }

        if (!result || returnResult == null)
        {
          throw new Exception("ReagentInfo table select error.");
        }
      }
      else
      {
        var reader = this.Select("ReagentInfo", columnList, whereStr, new List<string>() { ReagentInfo.CWellID.Name });

        returnResult = ReagentInfo.GetInstance(reader);

        reader.Close();
        reader.Dispose();

        if (returnResult == null)
        {
          throw new Exception("ReagentInfo table select error.");
        }
      }

      return returnResult;
    }


    /// <summary>Set reagent information</summary>
    public ResultObj SetReagent(List<ReagentInfo> reagents)
    {
      ResultObj returnResult = new ResultObj() { Result = true };

      try
      {
        // No transaction is opened here. Reagents inserted before a failing one stay written
        // unless a caller's transaction rolls them back.
        foreach (var info in reagents)
        {
          this.Insert("ReagentInfo", info.GetColumnValue());
        }
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      returnResult.ReturnTime = DateTime.Now;

      return returnResult;
    }
    #endregion


    #region LinkInfo

    /// <summary>Get link information</summary>
    public List<LinkInfo> GetLinkInfo()
    {
      List<LinkInfo> linkInfoList = null;

      DataTable dt;
      // Reads every LinkInfo row with all columns. Unlike the list readers, it always loads a
      // DataTable.
      var result = this.Select("LinkInfo", out dt);

      if (result)
      {
        linkInfoList = LinkInfo.GetInstance(dt);

        dt.Dispose();
      }

      if (!result || linkInfoList == null)
      {
        throw new Exception("TableInfo table select error.");
      }

      return linkInfoList;
    }
    #endregion


    #region WellInfo

    /// <summary>Insert well information</summary>
    public ResultObj InsertWellInfo(int measurementID, int column, int row, string caption, int containerID, string cell, string description)
    {
      // Nothing here checks for an existing well with the same measurement, column and row. A
      // second call inserts a second row, after which GetWellInfo(measurementID, column, row)
      // finds no single match and returns null.
      WellInfo insertWellInfo = new WellInfo()
      {
        MeasurementID = measurementID,
        Column = column,
        Row = row,
        Caption = caption,
        ContainerID = containerID,
        CellName = cell,
        Description = description,
      };

      ResultObj returnResult = new ResultObj() { Result = true };

      long autoSetID = -1;

      try
      {
        // On success AutoSetID holds the new well id. That value is what the WellID columns of
        // object and statistics rows are matched against.
        this.Insert("WellInfo", insertWellInfo.GetColumnValue(), ref autoSetID);
        returnResult.AutoSetID = autoSetID;
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      returnResult.ReturnTime = DateTime.Now;

      return returnResult;
    }


    /// <summary>Get well information</summary>
    public WellInfo GetWellInfo(int measurementID, int column, int row)
    {
      // The helper returns only the DataTable, so a null table is the one failure signal here.
      var dt = this.GetWellInfo(measurementID, column, row, null);

      WellInfo info = null;

      // Exactly one matching row gives a WellInfo. Zero or several give null without an error.
      if (dt != null && dt.Rows.Count == 1)
      {
        info = WellInfo.GetInstance(dt.Rows[0]);
      }

      if (dt == null)
      {
        throw new Exception("WellInfo table select error.");
      }

      dt.Dispose();

      return info;
    }


    /// <summary>Get WellID</summary>
    public int GetWellID(int measurementID, int column, int row)
    {
      // Only the id column is selected, which is enough to read the single value below.
      var dt = this.GetWellInfo(measurementID, column, row, new List<string>() { WellInfo.CID.Name });

      int id = -1;

      if (dt != null && dt.Rows.Count == 1)
      {
        // SQLite returns integer ids as long, so the value is unboxed as long before narrowing to
        // int. Returns -1 when no single well matches.
        id = (int)(long)dt.Rows[0][WellInfo.CID.Name];
      }

      if (dt == null)
      {
        throw new Exception("WellInfo table select error.");
      }

      dt.Dispose();

      return id;
    }


    /// <summary>Get well information</summary>
    private DataTable GetWellInfo(int measurementID, int column, int row, List<string> selectList)
    {
      // Column, row and measurement must all match. Callers judge the outcome by the DataTable
      // alone, because the select's return flag is not kept.
      List<IColumnValue> where = new List<IColumnValue>()
      {
        WellInfo.CColumn.ToColumnValue(column),
        WellInfo.CRow.ToColumnValue(row),
        WellInfo.CMeasurementID.ToColumnValue(measurementID),
      };

      DataTable dt;
      this.Select("WellInfo", out dt, selectList, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), null);

      return dt;
    }


    /// <summary>Get well information</summary>
    public WellInfo GetWellInfo(int id)
    {
      // The id lookup has the same outcome as the position lookup: one row gives a WellInfo,
      // anything else gives null, and a null table throws.
      List<IColumnValue> where = new List<IColumnValue>()
      {
        WellInfo.CID.ToColumnValue(id),
      };

      DataTable dt;
      this.Select("WellInfo", out dt, null, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), null);

      WellInfo info = null;

      if (dt != null && dt.Rows.Count == 1)
      {
        info = WellInfo.GetInstance(dt.Rows[0]);
      }

      if (dt == null)
      {
        throw new Exception("WellInfo table select error.");
      }

      dt.Dispose();

      return info;
    }


    /// <summary>Get well information</summary>
    public List<WellInfo> GetWellInfoList(int measurementID)
    {
      List<IColumnValue> where = new List<IColumnValue>()
      {
        // Every well registered for the measurement, in any position.
        WellInfo.CMeasurementID.ToColumnValue(measurementID),
      };


      var columns = WellInfo.GetColumnsInfo();

      List<string> columnList = new List<string>();

      foreach (var item in columns)
      {
        columnList.Add(item.Name);
      }

      return this.GetWellInfoList(columnList, base.CreateSelectWhere(where, ColumnConnectionEnum.AND));
    }


    /// <summary>Get well information</summary>
    private List<WellInfo> GetWellInfoList(List<string> columnList, string whereStr)
    {
      List<WellInfo> returnResult = null;

      // Both branches order by well id, so callers get wells in ascending id order.
      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select("WellInfo", out dt, columnList, whereStr, new List<string>() { WellInfo.CID.Name });

        if (result)
        {
          returnResult = WellInfo.GetInstance(dt);

          dt.Dispose();
        }

        if (!result || returnResult == null)
        {
          throw new Exception("WellInfo table select error.");
        }
      }
      else
      {
        var reader = this.Select("WellInfo", columnList, whereStr, new List<string>() { WellInfo.CID.Name });

        returnResult = WellInfo.GetInstance(reader);

        reader.Close();
        reader.Dispose();

        if (returnResult == null)
        {
          throw new Exception("WellInfo table select error.");
        }
      }

      return returnResult;
    }
    #endregion
    #endregion


    #region Data Table

    #region ObjectData

    /// <summary>Get object information</summary>
    public ObjectData SelectObject(string objName, long id, bool getLink)
    {
      // Object tables are named by the object name plus "ObjectData", and link tables by the
      // object name plus "LinkData". These suffixes must match the names used when the tables were
      // created.
      string tableName = objName + "ObjectData";

      // The object id is the row key within the object table.
      List<IColumnValue> where = new List<IColumnValue>()
      {
        ObjectData.CID.ToColumnValue(id),
      };

      DataTable dt = null;

      // The select's return flag is not kept. The checks below look only at whether dt and data
      // were filled.
      this.Select(tableName, out dt, null, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), null);

      ObjectData? data = null;

      if (dt != null && dt.Rows.Count == 1)
      {
        // GetInstance reads the row using the table's full column metadata from ColumnInfo,
        // fetched in a separate query.
        data = ObjectData.GetInstance(dt.Rows[0], this.GetColumnInfo(tableName, false));

        dt.Dispose();


        // Links are attached to a copy in a new list. ObjectData is a nullable struct here, so the
        // copy is taken back from the list to return the links with it.
        if (getLink && data != null)
        {
          var list = new List<ObjectData>() { data.Value };

          this.SetLinkData(objName, ref list);
          data = list[0];
        }
      }

      if (dt == null && !data.HasValue)
      {
        throw new Exception("ObjectData table select error.");
      }

      if (dt != null)
      {
        dt.Dispose();
      }

      return data.Value;
    }


    /// <summary>Get object information in well</summary>
    public List<ObjectData> SelectObjectInWell(string objName, int measurementID, int column, int row, int timepoint, int? z, bool getLink)
    {
      // WellID is matched with IN against the ids of WellInfo rows for this measurement, column
      // and row. Several well rows at one position would all contribute objects.
      List<IColumnValue> valueList = new List<IColumnValue>()
      {
        new SelectColumnValue(ObjectData.CWellID.Name,
                              new RelationCondition()
                              {
                                TableName = "WellInfo",
                                RelationColumn = WellInfo.CID.Name,
                                Conditions = new List<IColumnValue>()
                                {
                                  WellInfo.CColumn.ToColumnValue(column),
                                  WellInfo.CRow.ToColumnValue(row),
                                  WellInfo.CMeasurementID.ToColumnValue(measurementID),
                                },
                                Connection = ColumnConnectionEnum.AND,
                              },
                              ObjectData.CWellID.DataType,
                              SelectColumnValue.ConditionEnum.IN),
        ObjectData.CTimePoint.ToColumnValue(timepoint),
      };

      // A null z leaves out the z filter, so objects from all z indexes are returned.
      if (z.HasValue)
      {
        valueList.Add(ObjectData.CZIndex.ToColumnValue(z));
      }

      // Every condition is joined with AND. Example: measurement 3, column 2, row 1, time point 0
      // and z null give objects of that well at time point 0 across all z indexes.
      string whereStr = this.CreateSelectWhere(valueList, ColumnConnectionEnum.AND);

      return this.GetObjectDataList(objName, whereStr, getLink);
    }


    /// <summary>Get object information in well</summary>
    public List<ObjectData> SelectObjectInArea(string objName, int measurementID, int column, int row, int area, int timepoint, int? z, bool getLink)
    {
      // The same well and time point conditions as SelectObjectInWell, narrowed further by
      // AreaIndex.
      List<IColumnValue> valueList = new List<IColumnValue>()
      {
        new SelectColumnValue(ObjectData.CWellID.Name,
                              new RelationCondition()
                              {
                                TableName = "WellInfo",
                                RelationColumn = WellInfo.CID.Name,
                                Conditions = new List<IColumnValue>()
                                {
                                  WellInfo.CColumn.ToColumnValue(column),
                                  WellInfo.CRow.ToColumnValue(row),
                                  WellInfo.CMeasurementID.ToColumnValue(measurementID),
                                },
                                Connection = ColumnConnectionEnum.AND,
                              },
                              ObjectData.CWellID.DataType,
                              SelectColumnValue.ConditionEnum.IN),
        ObjectData.CAreaIndex.ToColumnValue(area),
        ObjectData.CTimePoint.ToColumnValue(timepoint),
      };

      // As in the well query, a null z leaves out the z filter.
      if (z.HasValue)
      {
        valueList.Add(ObjectData.CZIndex.ToColumnValue(z));
      }

      string whereStr = this.CreateSelectWhere(valueList, ColumnConnectionEnum.AND);

      return this.GetObjectDataList(objName, whereStr, getLink);
    }


    /// <summary>Get object information in well</summary>
    public List<ObjectData> SelectObjectInField(string objName, int measurementID, int column, int row, int field, int timepoint, int? z, bool getLink)
    {
      // The same well and time point conditions as SelectObjectInWell, narrowed further by
      // FieldIndex.
      List<IColumnValue> valueList = new List<IColumnValue>()
      {
        new SelectColumnValue(ObjectData.CWellID.Name,
                              new RelationCondition()
                              {
                                TableName = "WellInfo",
                                RelationColumn = WellInfo.CID.Name,
                                Conditions = new List<IColumnValue>()
                                {
                                  WellInfo.CColumn.ToColumnValue(column),
                                  WellInfo.CRow.ToColumnValue(row),
                                  WellInfo.CMeasurementID.ToColumnValue(measurementID),
                                },
                                Connection = ColumnConnectionEnum.AND,
                              },
                              ObjectData.CWellID.DataType,
                              SelectColumnValue.ConditionEnum.IN),
        ObjectData.CFieldIndex.ToColumnValue(field),
        ObjectData.CTimePoint.ToColumnValue(timepoint),
      };

      if (z.HasValue)
      {
        valueList.Add(ObjectData.CZIndex.ToColumnValue(z));
      }

      string whereStr = this.CreateSelectWhere(valueList, ColumnConnectionEnum.AND);

      return this.GetObjectDataList(objName, whereStr, getLink);
    }


    /// <summary>Get ObjectData list</summary>
    private List<ObjectData> GetObjectDataList(string objName, string whereStr, bool getLink)
    {
      List<ObjectData> objectDataList = null;

      // Example: objName "Cell" reads the table "CellObjectData".
      string tableName = objName + "ObjectData";

      // The columns come from ColumnInfo, so only columns registered for this table are selected,
      // and the same list is handed to GetInstance to read them.
      var tableInfo = this.GetColumnInfo(tableName, false);

      List<string> columnList = new List<string>();

      foreach (ColumnInfo item in tableInfo)
      {
        columnList.Add(item.Name);
      }

      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select(tableName, out dt, columnList, whereStr, null);

        if (result)
        {
          objectDataList = ObjectData.GetInstance(dt, tableInfo);

          dt.Dispose();
        }

        if (!result || objectDataList == null)
        {
          throw new Exception("ObjectData table select error.");
        }
      }
      else
      {
        DbDataReader reader = this.Select(tableName, columnList, whereStr, null);

        objectDataList = ObjectData.GetInstance(reader, tableInfo);

        reader.Close();
        reader.Dispose();

        if (objectDataList == null)
        {
          throw new Exception("ObjectData table select error.");
        }
      }

      // Links are attached after the object list is complete, with one extra select covering the
      // whole list.
      if (getLink && objectDataList != null)
      {
        this.SetLinkData(objName, ref objectDataList);
      }

      return objectDataList;
    }


    /// <summary>Set value to object data</summary>
    private void SetLinkData(string objectName, ref List<ObjectData> dataList)
    {
      // An empty list, or an object with no link table, returns without querying, and the data is
      // left without links.
      if (dataList.Count == 0)
        return;

      // Example: objectName "Cell" looks for the table "CellLinkData".
      string linkTable = objectName + "LinkData";

      bool hasLinkData = false;

      // The link table is looked up by name among all registered tables, so an object type without
      // links is skipped before any SQL touches a table that does not exist.
      foreach (var item in this.GetTableInfo())
      {
        if (item.Name == linkTable)
        {
          hasLinkData = true;
          break;
        }
      }

      if (!hasLinkData)
        return;


      var tableInfo = this.GetColumnInfo(linkTable, false);

      List<string> listColumn = new List<string>();
      foreach (var item in tableInfo)
      {
        listColumn.Add(item.Name);
      }

      // All object ids go into one IN list, so the link select is a single query whatever the list
      // size.
      List<long> idList = new List<long>();

      foreach (var item in dataList)
      {
        idList.Add(item.ID);
      }

      // Link rows share their ID with the object they belong to, so the object ids select their
      // links.
      SelectColumnValue columnWhere = new SelectColumnValue(ObjectLinkData.CID.Name, idList, idList.GetType(), SelectColumnValue.ConditionEnum.IN);


      DataTable dt;

      var result = this.Select(linkTable, out dt, listColumn, this.CreateSelectWhere(columnWhere, ColumnConnectionEnum.AND), null);

      if (result)
      {
        // ObjectData is a struct, so the links must be written into the list's entries rather than
        // onto copies read from them. The list is therefore passed by ref.
        ObjectLinkData.AppendLinkData(dt, tableInfo, ref dataList);

        dt.Dispose();
      }

      if (!result)
      {
        throw new Exception("ObjectLinkData table select error.");
      }
    }
    #endregion


    #region TimeSTAData
    /// <summary>Get statistical information</summary>
    public List<TimeSTAData> SelectTimeSTAData(int measurementID, int column, int row)
    {
      // The well is resolved from its measurement and position, and its id then filters the
      // statistics rows.
      var well = this.GetWellInfo(measurementID, column, row);

      // An unknown well yields an empty list rather than an error.
      if (well == null)
      {
        return new List<TimeSTAData>();
      }

      List<IColumnValue> where = new List<IColumnValue>()
      {
        TimeSTAData.CWellID.ToColumnValue(well.ID),
      };

      // All statistics columns are read, feature or not, so each row also carries its well, time
      // point and time columns.
      var columns = this.GetColumnInfo("WellTimeDataStatistics", false);

      // The well is passed keyed by its id, in the form GetInstance takes for the well id of each
      // statistics row.
      return this.GetTimeSTADataList(columns, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), new Dictionary<int, WellInfo>() { { well.ID, well } });
    }


    /// <summary>Get statistical information</summary>
    public List<TimeSTAData> SelectTimeSTAData(int measurementID, int timepoint)
    {
      // Collects every well of the measurement keyed by id, for both the IN filter and
      // GetInstance.
      Dictionary<int, WellInfo> wellDic = new Dictionary<int, WellInfo>();

      foreach (var well in this.GetWellInfoList(measurementID))
      {
        // Dictionary.Add throws if two wells share an id.
        wellDic.Add(well.ID, well);
      }

      if (wellDic.Count == 0)
      {
        return new List<TimeSTAData>();
      }

      // Every well id of the measurement goes into one IN condition, so all wells at this time
      // point come back in a single query.
      var wellIDs = wellDic.Keys.ToList();

      var where = new List<IColumnValue>()
      {
        new SelectColumnValue(TimeSTAData.CWellID.Name, wellIDs, wellIDs.GetType(), SelectColumnValue.ConditionEnum.IN),
        TimeSTAData.CTimePoint.ToColumnValue(timepoint),
      };


      var columns = this.GetColumnInfo("WellTimeDataStatistics", false);

      return this.GetTimeSTADataList(columns, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), wellDic);
    }


    /// <summary>Get statistical information</summary>
    public List<TimeSTAData> SelectTimeSTAData(int measurementID, int column, int row, int timepoint)
    {
      // The same well lookup as the position overload, narrowed to one time point.
      var well = this.GetWellInfo(measurementID, column, row);

      if (well == null)
      {
        return new List<TimeSTAData>();
      }

      List<IColumnValue> where = new List<IColumnValue>()
      {
        TimeSTAData.CWellID.ToColumnValue(well.ID),
        TimeSTAData.CTimePoint.ToColumnValue(timepoint),
      };

      var columns = this.GetColumnInfo("WellTimeDataStatistics", false);

      return this.GetTimeSTADataList(columns, this.CreateSelectWhere(where, ColumnConnectionEnum.AND), new Dictionary<int, WellInfo>() { { well.ID, well } });
    }


    /// <summary>Get TimeSTAData list</summary>
    private List<TimeSTAData> GetTimeSTADataList(List<ColumnInfo> columnList, string whereStr, Dictionary<int, WellInfo> wellInfoDic)
    {
      List<TimeSTAData> returnResult = null;


      // Only the names go into the select. The full ColumnInfo list is handed to GetInstance for
      // reading the values.
      List<string> columnNameList = new List<string>();

      foreach (var item in columnList)
      {
        columnNameList.Add(item.Name);
      }


      if (this.IsTransaction)
      {
        DataTable dt;
        var result = this.Select("WellTimeDataStatistics", out dt, columnNameList, whereStr, null);

        if (result)
        {
          returnResult = TimeSTAData.GetInstance(dt, columnList, wellInfoDic);

          dt.Dispose();
        }

        if (!result || returnResult == null)
        {
          throw new Exception("TimeSTAData table select error.");
        }
      }
      else
      {
        var reader = this.Select("WellTimeDataStatistics", columnNameList, whereStr, null);

        returnResult = TimeSTAData.GetInstance(reader, columnList, wellInfoDic);

        reader.Close();
        reader.Dispose();

        if (returnResult == null)
        {
          throw new Exception("TimeSTAData table select error.");
        }
      }

      return returnResult;
    }


    /// <summary>Calculate statistical information</summary>
    public ResultObj CalcTimeSTAData(int measurementID, int column, int row, int timePoint, DateTimeOffset dateTime, int elapsdTime)
    {
      // Looked up by position, so the well must have been inserted with InsertWellInfo beforehand.
      var well = this.GetWellInfo(measurementID, column, row);
      if (well == null)
      {
        // Statistics are calculated only for wells already registered for the measurement.
        return new ResultObj() { Result = false, Exception = new Exception("Non measurement well."), ReturnTime = DateTimeOffset.Now };
      }

      // Statistics already stored for this well and time point are replaced by the new ones.
      var staKey = new List<IColumnValue>() { TimeSTAData.CWellID.ToColumnValue(well.ID), TimeSTAData.CTimePoint.ToColumnValue(timePoint) };
      // A false return from DeleteData ends the method with a failed result before any statistics
      // are written.
      if (!this.DeleteData("WellTimeDataStatistics", staKey))
      {
        return new ResultObj() { Result = false, Exception = new Exception("TimeSTAData table delete error."), ReturnTime = DateTimeOffset.Now };
      }

      // True restricts the list to feature columns, the calculated values that carry a source
      // table, a source column and a group function.
      var STATableColumns = this.GetColumnInfo("WellTimeDataStatistics", true);


      // Only statistics columns with a target table take part. Ordering by table id makes the
      // first (inserting) table the one with the lowest id.
      var targetTableList = STATableColumns
                .Where(table => table.STATargetTableID != null)
                .OrderBy(table => table.STATargetTableID)
                .Select(table => table.STATargetTableID.Value);

      var sourceTables = new List<TableInfo>();
      // Distinct makes sure each source table is visited once, even when several statistics
      // columns read from it.
      foreach (var tableID in targetTableList.Distinct())
      {
        var tableInfo = this.GetTableInfo(tableID);
        sourceTables.Add(tableInfo);
      }


      // AutoSetID starts null, which is what makes the first source table take the insert branch
      // below.
      ResultObj returnResult = new ResultObj() { Result = true };

      // With no source tables, a row still gets written holding only the well, time point, date
      // and elapsed time. Every calculated time point therefore has a statistics row.
      if (sourceTables.Count() == 0)
      {
        returnResult = this.CalcTimeSTAData_MinimaumValue(well, timePoint, dateTime, elapsdTime);
      }
      else
      {
        // Objects are matched to this well through a subquery on WellInfo (column, row,
        // measurement) and to the given time point. The same condition is reused for every source
        // table.
        var obejctCondition = new List<IColumnValue>()
        {
          new SelectColumnValue(ObjectData.CWellID.Name,
                                new RelationCondition()
                                {
                                  TableName = "WellInfo",
                                  RelationColumn = WellInfo.CID.Name,
                                  Conditions = new List<IColumnValue>()
                                  {
                                    WellInfo.CColumn.ToColumnValue(well.Column),
                                    WellInfo.CRow.ToColumnValue(well.Row),
                                    WellInfo.CMeasurementID.ToColumnValue(well.MeasurementID),
                                  },
                                  Connection = ColumnConnectionEnum.AND,
                                },
                                ObjectData.CWellID.DataType,
                                SelectColumnValue.ConditionEnum.Equal),
          ObjectData.CTimePoint.ToColumnValue(timePoint),
        };

        foreach (var table in sourceTables)
        {
          // Only the statistics columns whose source is this table are calculated in this pass.
          var targetColumns = STATableColumns.Where(staCol => staCol.STATargetTableID == table.ID).ToList();

          ResultObj table_result;

          // The first source table inserts the statistics row and keeps its row id in AutoSetID.
          // Each later source table updates that same row by id. Reordering this branch would
          // create one row per source table instead of one row per well and time point.
          if (returnResult.AutoSetID != null)
          {
            // It is second for same table data.

            var updateCondition = new List<IColumnValue>() { TimeSTAData.CID.ToColumnValue(returnResult.AutoSetID.Value) };

            table_result = this.CalcTimeSTAData_AddOtherTable(well, timePoint, table, targetColumns, obejctCondition, updateCondition);
          }
          else
          {
            // It is first for same table data.

            table_result = this.CalcTimeSTAData_NewData(well, timePoint, dateTime, elapsdTime, table, targetColumns, obejctCondition);


            returnResult.AutoSetID = table_result.AutoSetID;
          }

          // Each pass overwrites Result and Exception, so after the loop they describe the last
          // table processed.
          returnResult.Result = table_result.Result;
          returnResult.Exception = table_result.Exception;

          // error check.
          if (!returnResult.Result)
          {
            // Processing stops at the first failing table. Rows already written by earlier tables
            // stay in place unless the caller rolls back.
            break;
          }
        }
      }

      // Both the minimum-value path and the per-table path reach this point, so ReturnTime always
      // reflects the end of the whole calculation.
      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }


    /// <summary>Calculate statistical information for minimum value</summary>
    private ResultObj CalcTimeSTAData_MinimaumValue(WellInfo well, int timePoint, DateTimeOffset dateTime, int elapsdTime)
    {
      ResultObj returnResult = new ResultObj() { Result = true };

      // INSERT ... SELECT with no FROM inserts exactly one row of literal values.
      StringBuilder sql = new StringBuilder();

      sql.Append("INSERT INTO WellTimeDataStatistics");
      sql.Append("(");
      sql.Append(TimeSTAData.CWellID.Name + ",");
      sql.Append(TimeSTAData.CTimePoint.Name + ",");
      sql.Append(TimeSTAData.CDateTime.Name + ",");
      sql.Append(TimeSTAData.CElapsdTime.Name);
      sql.Append(") Select ");
      // The well id and time point are written as plain integer text. The date and the elapsed
      // time go through CastValue to get their SQL literal form.
      sql.Append(well.ID.ToString() + ",");
      sql.Append(timePoint.ToString() + ",");
      sql.Append(base.CastValue(TimeSTAData.CDateTime.ToColumnValue(dateTime), true) + ",");
      sql.Append(base.CastValue(TimeSTAData.CElapsdTime.ToColumnValue(elapsdTime), true));


      try
      {
        // SendSql returns no row id, so on this path the caller's AutoSetID stays null.
        this.SendSql(sql.ToString());
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }



    /// <summary>Calculate statistical information for new data</summary>
    private ResultObj CalcTimeSTAData_NewData(WellInfo well, int timePoint, DateTimeOffset dateTime, int elapsdTime,
      TableInfo sourceTable, List<ColumnInfo> columnList, List<IColumnValue> condition)
    {
      ResultObj returnResult = new ResultObj() { Result = true };

      // Source columns are keyed by their ColumnInfo id, the value STATargetColumnID refers to.
      // Add throws if two columns share an id.
      Dictionary<int, ColumnInfo> sourceColumns = new Dictionary<int, ColumnInfo>();
      foreach (var item in this.GetColumnInfo(sourceTable.Name, false))
      {
        sourceColumns.Add(item.ID, item);
      }


      StringBuilder sql = new StringBuilder();

      // Builds one INSERT ... SELECT. Its aggregates run over the source rows of this well and
      // time point, and with no GROUP BY exactly one row is inserted even when no object matches.
      sql.Append("INSERT INTO WellTimeDataStatistics");
      sql.Append("(");
      sql.Append(TimeSTAData.CWellID.Name + ",");
      sql.Append(TimeSTAData.CTimePoint.Name + ",");
      sql.Append(TimeSTAData.CDateTime.Name + ",");
      sql.Append(TimeSTAData.CElapsdTime.Name + ",");
      foreach (var item in columnList)
      {
        sql.Append(item.Name + ",");
      }
      // Removes the trailing comma after the last column name. If there are no feature columns, it
      // removes the comma after the elapsed-time column instead.
      sql.Remove(sql.Length - 1, 1);
      sql.Append(")");

      // The select list is in the same order as the column list above: well id, time point, date,
      // elapsed time, then one aggregate per statistics column.
      sql.Append(" Select ");
      sql.Append(well.ID.ToString() + ",");
      sql.Append(timePoint.ToString() + ",");
      sql.Append(base.CastValue(TimeSTAData.CDateTime.ToColumnValue(dateTime), true) + ",");
      sql.Append(base.CastValue(TimeSTAData.CElapsdTime.ToColumnValue(elapsdTime), true) + ",");
      foreach (var item in columnList)
      {
        sql.Append("COALESCE(");

        // Each statistic column wraps an aggregate of its source column in COALESCE(..., 0), so a
        // well with no objects at this time point stores 0 instead of NULL. Example: no rows give
        // AVG(NULL), which is stored as 0. The aggregate function comes from the column's
        // GroupFunction, and the source column is looked up by STATargetColumnID. Both must be set
        // on every feature column, or .Value and the dictionary lookup throw.
        sql.Append(BasicSQLite.GroupFunctionToSQLFunctionDictionary[item.GroupFunction.Value]
                   + "(" + sourceColumns[item.STATargetColumnID.Value].Name + ")");

        sql.Append(", 0),");
      }
      sql.Remove(sql.Length - 1, 1);
      // Aggregates read only this source table. Other source tables are added to the same row
      // later by updates.
      sql.Append(" From " + sourceTable.Name);

      // The condition is the WellInfo subquery plus the time point built by CalcTimeSTAData.
      sql.Append(" Where " + base.CreateSelectWhere(condition, ColumnConnectionEnum.AND));


      try
      {
        long autoSetID = 0;

        // This Insert overload takes the whole SQL text and returns the new statistics row id by
        // ref. CalcTimeSTAData keeps that id so later source tables update this row.
        returnResult.Result = this.Insert(sql.ToString(), ref autoSetID);
        returnResult.AutoSetID = autoSetID;
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }


    /// <summary>Append statistical information to other tables.</summary>
    private ResultObj CalcTimeSTAData_AddOtherTable(WellInfo well, int timePoint, TableInfo sourceTable,
      List<ColumnInfo> columnList, List<IColumnValue> calcConditionList, List<IColumnValue> updateCondition)
    {
      ResultObj returnResult = new ResultObj() { Result = true };

      Dictionary<int, ColumnInfo> sourceColumns = new Dictionary<int, ColumnInfo>();
      foreach (var item in this.GetColumnInfo(sourceTable.Name, false))
      {
        sourceColumns.Add(item.ID, item);
      }


      // The aggregates are selected on their own, aliased to the statistics column names, so each
      // value can be read by name from the result row and written with an UPDATE.
      StringBuilder selectSql = new StringBuilder();

      selectSql.Append("Select ");
      foreach (var item in columnList)
      {
        selectSql.Append("COALESCE(");
        selectSql.Append(BasicSQLite.GroupFunctionToSQLFunctionDictionary[item.GroupFunction.Value]
                         + "(" + sourceColumns[item.STATargetColumnID.Value].Name + ")");
        selectSql.Append(", 0) AS ");
        selectSql.Append(item.Name);
        selectSql.Append(",");
      }
      // Drops the trailing comma after the last aliased aggregate.
      selectSql.Remove(selectSql.Length - 1, 1);
      selectSql.Append(" From " + sourceTable.Name);
      selectSql.Append(" Where " + base.CreateSelectWhere(calcConditionList, ColumnConnectionEnum.AND));

      DataTable dt = null;

      try
      {
        // Select_Str runs the text as given and fills dt with the single aggregate row.
        returnResult.Result = this.Select_Str(selectSql.ToString(), out dt);
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }


      // The aggregate select must return exactly one row. Otherwise the existing row is left
      // unchanged and the select's result is returned as is, which can be true.
      if (!returnResult.Result || dt == null || dt.Rows.Count != 1)
      {
        if (dt != null)
        {
          dt.Dispose();
        }

        returnResult.ReturnTime = DateTimeOffset.Now;
        return returnResult;
      }


      DataRow row = dt.Rows[0];

      StringBuilder updateSql = new StringBuilder();

      // Example: columns A and B aggregated to 2.5 and 3 give "UPDATE WellTimeDataStatistics SET A
      // = 2.5,B = 3 Where" followed by the row id condition.
      updateSql.Append("UPDATE WellTimeDataStatistics");
      updateSql.Append(" SET ");
      foreach (var item in columnList)
      {
        updateSql.Append(item.Name);
        updateSql.Append(" = ");
        // Values are written with the invariant culture, so decimals always use '.' in the SQL
        // text whatever the machine locale. Example: 1.5 becomes "1.5", not "1,5".
        updateSql.Append(Convert.ToString(row[item.Name], CultureInfo.InvariantCulture) + ",");
      }
      updateSql.Remove(updateSql.Length - 1, 1);

      // The condition is the id of the row inserted for the first source table, so only that row
      // changes.
      updateSql.Append(" Where " + base.CreateSelectWhere(updateCondition, ColumnConnectionEnum.AND));

      try
      {
        returnResult.Result = this.Update(updateSql.ToString());
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      // Disposed on the update path too. The early return above handles its own disposal.
      dt.Dispose();

      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }
    #endregion


    #region 計算結果データ格納

    /// <summary>Insert data</summary>
    /// <param name="values">insertKeyValue</param>
    /// <returns>Insert result</returns>
    public ResultObj InsertData(string table, Dictionary<string, object> staticValueDic, Dictionary<string, Array> values)
    {
      // Passes both dictionaries to the array-based Insert unchanged and turns any exception into
      // a failed result. No transaction is opened here.
      ResultObj returnResult = new ResultObj() { Result = true };

      try
      {
        this.Insert(table, staticValueDic, values);
      }
      catch (Exception e)
      {
        returnResult.Result = false;
        returnResult.Exception = e;
      }

      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }


    /// <summary>Object data also exists without Link information. It is necessary to remove them.</summary>
    public ResultObj RemoveNoLinkObject(int wellID, int field, int timepoint)
    {
      // Result stays true when every group has nothing to remove.
      ResultObj returnResult = new ResultObj() { Result = true };

      // The metadata is read once before the loop and shared by every link group.
      List<LinkInfo> LinkInfoList = this.GetLinkInfo();
      List<TableInfo> objTables = this.GetTableInfo(EOriginalTableType.ObjectData);
      List<TableInfo> objLinkTables = this.GetTableInfo(EOriginalTableType.ObectLinkData);

      // remove no link object contact table.
      foreach (var group in LinkInfoList.GroupBy(linkInfo => linkInfo.ObjectLinkTableName))
      {
        // Single requires exactly one registered link table per group name and exactly one object
        // table sharing its SourceName. Otherwise it throws out of this method.
        var linkDataTableInfo = objLinkTables.Single(item => item.Name == group.Key);
        var objectTableInfo = objTables.Single(item => item.SourceName == linkDataTableInfo.SourceName);

        // Candidate ids are limited to objects of this well, field and time point whose link
        // columns in this group all equal -1.
        var removeDataObjIDs = this.GetNoLinkDataID(linkDataTableInfo, objectTableInfo, wellID, field, timepoint, group);

        // A group with nothing to remove leaves Result untouched and moves on to the next group.
        if (removeDataObjIDs.Count == 0)
        {
          continue;
        }

        // The object row and its link row share the same ID, so one id list deletes both.
        var removeIDs = new SelectColumnValue(ObjectData.CID.Name, removeDataObjIDs, removeDataObjIDs.GetType(), SelectColumnValue.ConditionEnum.IN);
        var RemoveObjLinkIDs = new SelectColumnValue(ObjectLinkData.CID.Name, removeDataObjIDs, removeDataObjIDs.GetType(), SelectColumnValue.ConditionEnum.IN);


        // Object rows are deleted before link rows. If the second delete fails, the result is
        // false but the object rows are already gone.
        returnResult.Result = this.DeleteData(objectTableInfo.Name, removeIDs);

        returnResult.Result = returnResult.Result && this.DeleteData(linkDataTableInfo.Name, RemoveObjLinkIDs);


        // The first failing group stops the loop. Groups handled before it keep their deletions.
        if (!returnResult.Result)
        {
          returnResult.Exception = new Exception("Remove No Link Object error. wellID = " + wellID.ToString());
          break;
        }
      }


      returnResult.ReturnTime = DateTimeOffset.Now;

      return returnResult;
    }


    /// <summary>Get no link data </summary>
    private List<long> GetNoLinkDataID(TableInfo linkDataTableInfo, TableInfo objectTableInfo, int wellID, int field, int timepoint, IGrouping<string, LinkInfo> group)
    {
      // Only link rows whose ID belongs to an object in this well, field and time point are
      // candidates for removal.
      List<IColumnValue> where = new List<IColumnValue>()
      {
        new SelectColumnValue(ObjectLinkData.CID.Name,
                              new RelationCondition()
                              {
                                TableName = objectTableInfo.Name,
                                RelationColumn = ObjectData.CID.Name,
                                Conditions = new List<IColumnValue>()
                                {
                                  ObjectData.CWellID.ToColumnValue(wellID),
                                  ObjectData.CFieldIndex.ToColumnValue(field),
                                  ObjectData.CTimePoint.ToColumnValue(timepoint),
                                },
                                Connection = ColumnConnectionEnum.AND,
                              },
                              ObjectLinkData.CID.DataType,
                              SelectColumnValue.ConditionEnum.IN),
      };

      foreach (var info in group)
      {
        // A link column equal to -1 means no link. An object matches only when all link columns in
        // this group are -1, because the conditions are joined with AND.
        var idTemplate = new SelectColumnValue(info.LinkColumnName, -1, ObjectLinkData.CLinkIDTemplate.DataType, SelectColumnValue.ConditionEnum.Equal);

        where.Add(idTemplate);
      }


      var removeDataObjIDs = new List<long>();


      // The object subquery and every -1 test are joined into one AND condition.
      string whereStr = this.CreateSelectWhere(where, ColumnConnectionEnum.AND);

      DataTable dt;
      // Only the ID column is selected, so each row's first value is the id of an object to
      // remove.
      var result = this.Select(linkDataTableInfo.Name, out dt, new List<string>() { ObjectLinkData.CID.Name }, whereStr, null);

      if (result)
      {
        // A successful select without a table gives an empty list, and the caller then skips this
        // group.
        if (dt == null)
        {
          return removeDataObjIDs;
        }

        foreach (DataRow row in dt.Rows)
        {
          // The cast to long requires the id to come back as a 64-bit integer. Any other boxed
          // type throws InvalidCastException.
          removeDataObjIDs.Add((long)row[0]);
        }

        dt.Dispose();
      }

      if (!result || removeDataObjIDs == null)
      {
        throw new Exception("Link info table select error.");
      }

      return removeDataObjIDs;
    }
    #endregion
    #endregion
  }
}
