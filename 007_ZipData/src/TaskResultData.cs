using System;
using System.Linq;

namespace ZipData
{
    /// <summary>
    /// One row of tbl_inspection_task, as Dapper maps it from "select *".
    /// </summary>
    public class TaskResultData
    {
        public string Id { get; set; }
        public long? Min_id { get; set; }
        public long? Max_id { get; set; }
        public string Substrate_Task_Id { get; set; }
        public string Recipe { get; set; }
        public DateTime Create_Time { get; set; }

        /// <summary>
        /// The recipe column as the enum; any other recipe is Unknown.
        /// </summary>
        public EnRecipe EnRecipe => Enum.GetNames(typeof(EnRecipe)).Contains(Recipe) ? Enum.Parse<EnRecipe>(Recipe) : EnRecipe.Unknown;
    }

    public enum EnRecipe
    {
        Unknown,
        D3,
        AI,
        DG,
        DB,
        NG,
        IRIS,
        CD,
    }

    /// <summary>
    /// The sid range of the tbl_summary rows an NG task points at.
    /// </summary>
    public class SummaryInfo
    {
        public long Min_Sid { get; set; }
        public long Max_Sid { get; set; }
    }

    public class SystemInfo
    {
        public string db_name { get; set; }
        public string version { get; set; }
        public string extra_info { get; set; }
    }
}
