/*
 * Builds small XER schedules as text and writes them to new temporary folders for the tests. Table
 * makes one block made of a table line, a field line and one line per row, turning '|' into tabs.
 * Task, Rel and Assignments give rows in the field order of TaskFields, TASKPRED and TASKRSRC.
 * Clean and Dirty put these together after Header into a complete file. Write and Parse save the
 * text and read it back through the XER parser.
 */
using System.Text;
using P6ScheduleDoctor.Core.Models;
using P6ScheduleDoctor.Core.Parsers;

// Lang is process-wide: tests that switch language must not overlap others
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P6ScheduleDoctor.Tests;

/// <summary>Writes small XER files for the tests. Rows are given with '|' between values.</summary>
internal static class TestXer
{
    /// <summary>
    /// The order of these 20 names must match the order of values in the string that Task builds.
    /// </summary>
    public const string TaskFields = "task_id|proj_id|wbs_id|clndr_id|task_code|task_name|task_type|status_code|phys_complete_pct|" +
        "act_start_date|early_end_date|target_start_date|target_end_date|target_drtn_hr_cnt|remain_drtn_hr_cnt|" +
        "total_float_hr_cnt|free_float_hr_cnt|cstr_type|target_cost|act_cost";

    /// <summary>
    /// Every '|' becomes a tab, so a value cannot contain '|' itself; each line ends with a bare
    /// newline.
    /// </summary>
    public static string Table(string name, string fields, IEnumerable<string> rows) =>
        $"%T\t{name}\n%F\t{fields.Replace('|', '\t')}\n" + string.Concat(rows.Select(r => $"%R\t{r.Replace('|', '\t')}\n"));

    public static string Table(string name, string fields, params string[] rows) => Table(name, fields, rows.AsEnumerable());

    /// <summary>Project 1 (data date as given), an 8 h/day calendar 1 and a 10 h/day calendar 2.</summary>
    public static string Header(string shortName = "TEST-PRJ", string dataDate = "2026-03-02 08:00", string criticalFloat = "") =>
        "ERMHDR\t19.12\t2026-03-02\tProject\tplanner\tSite Planner\tdb\tProject Management\tUSD\n" +
        Table("PROJECT", "proj_id|proj_short_name|proj_long_name|clndr_id|plan_start_date|last_recalc_date|critical_float_val",
            $"1|{shortName}|Test Office Building|1|2026-02-02 08:00|{dataDate}|{criticalFloat}") +
        Table("CALENDAR", "clndr_id|clndr_name|clndr_type|day_hr_cnt|week_hr_cnt",
            "1|Standard 5x8|CA_Base|8|40", "2|Site 5x10|CA_Project|10|50");

    /// <summary>
    /// Planned and remaining duration both take the value of remain; every task is in project 1 and
    /// WBS 10, and all durations and floats are in hours.
    /// </summary>
    public static string Task(int id, string code, string status = "TK_NotStart", int calendar = 1, double remain = 40,
        double totalFloat = 0, string constraint = "", string actStart = "", string earlyEnd = "2026-04-01 17:00",
        string baselineStart = "2026-03-02 08:00", string baselineEnd = "2026-03-31 17:00", double pct = 0,
        double freeFloat = 0, double cost = 0, double actCost = 0, string type = "TT_Task") =>
        $"{id}|1|10|{calendar}|{code}|Activity {code}|{type}|{status}|{pct}|{actStart}|{earlyEnd}|{baselineStart}|" +
        $"{baselineEnd}|{remain}|{remain}|{totalFloat}|{freeFloat}|{constraint}|{cost}|{actCost}";

    /// <summary>
    /// Successor comes before predecessor to match task_id then pred_task_id, so Rel(3, 3, 4) means
    /// task 3 precedes task 4.
    /// </summary>
    public static string Rel(int id, int pred, int succ, string type = "PR_FS", double lagHours = 0) =>
        $"{id}|{succ}|{pred}|1|{type}|{lagHours}";

    public static string Rels(params string[] rows) =>
        Table("TASKPRED", "task_pred_id|task_id|pred_task_id|proj_id|pred_type|lag_hr_cnt", rows);

    /// <summary>
    /// The assignment id equals the task id, and remaining cost is cost − actCost, e.g. 1000 − 0 =
    /// 1000.
    /// </summary>
    public static string Assignments(IEnumerable<int> taskIds, double cost = 1000, double actCost = 0) =>
        Table("TASKRSRC", "taskrsrc_id|task_id|proj_id|rsrc_id|target_cost|act_reg_cost|remain_cost",
            taskIds.Select(t => $"{t}|{t}|1|1|{cost}|{actCost}|{cost - actCost}"));

    /// <summary>
    /// A schedule that passes all checks: a complete start milestone, then a chain of tasks with
    /// baselines and resources; only the last task has no successor.
    /// </summary>
    public static string Clean(int tasks = 20, bool linkFirst = true, string extraTasks = "", string extraRels = "")
    {
        // Task ids run from 2 up, so tasks = 20 gives ids 2..21 and leaves id 1 for the milestone.
        var ids = Enumerable.Range(2, tasks).ToList();
        var rows = new List<string> { Task(1, "M1000", "TK_Complete", remain: 0, type: "TT_Mile") };
        rows.AddRange(ids.Select(i => Task(i, $"A{i}")));
        if (extraTasks != "") rows.Add(extraTasks);
        // Each relation takes its successor's id, from 3 onward, so the id 1 used for the
        // milestone link never clashes.
        var rels = ids.Skip(1).Select(i => Rel(i, i - 1, i)).ToList();
        if (linkFirst) rels.Add(Rel(1, 1, 2));
        if (extraRels != "") rels.Add(extraRels);
        // Assignments cover only the chain tasks; the milestone gets none.
        return Header() + Table("TASK", TaskFields, rows) + Rels(rels.ToArray()) + Assignments(ids);
    }

    public static string Write(string content, string? folder = null, string name = "test.xer")
    {
        folder ??= NewFolder();
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    public static XerFile Parse(string content) => new XerParser().Parse(Write(content));

    public static string NewFolder()
    {
        // The folder is created here, unlike the license data folders.
        var folder = Path.Combine(Path.GetTempPath(), "p6sd-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A schedule that fails every health check family.</summary>
    public static string Dirty(string shortName = "TEST-PRJ")
    {
        // Task codes 4 and 5 are both "A4"; task 4 carries a start-on constraint with −8 h float,
        // task 5 is active with an actual start after the data date, and task 6 has no baseline
        // dates.
        var tasks = Table("TASK", TaskFields,
            Task(1, "A1"),
            Task(2, "A2", calendar: 2, remain: 400, totalFloat: 400),
            Task(3, "A3", remain: 400, totalFloat: 400),
            Task(4, "A4", constraint: "CS_MSO", totalFloat: -8),
            Task(5, "A4", "TK_Active", actStart: "2026-04-01 08:00", pct: 10),
            Task(6, "A6", calendar: 2, freeFloat: 40, earlyEnd: "2026-02-01 17:00", baselineStart: "", baselineEnd: ""));
        // Relation 1 has a 16 h lag, relation 2 is start-to-start, relation 3 lags −8 h, and
        // relations 5 and 6 link the same pair 5 to 6.
        var rels = Rels(Rel(1, 1, 2, lagHours: 16), Rel(2, 2, 3, "PR_SS"), Rel(3, 3, 4, lagHours: -8),
            Rel(4, 4, 5), Rel(5, 5, 6), Rel(6, 5, 6));
        // 51 category rows for project 1, with 31 risk types and one risk following.
        var pobs = Table("PROJPCAT", "proj_id|proj_catg_type_id|proj_catg_id", Enumerable.Range(1, 51).Select(i => $"1|1|{i}"));
        var risks = Table("RISKTYPE", "risk_type_id|risk_type", Enumerable.Range(1, 31).Select(i => $"{i}|Risk type {i}")) +
            Table("RISK", "risk_id|proj_id|risk_type_id|risk_name", "1|1|1|Late delivery");
        return Header(shortName) + tasks + rels + pobs + risks;
    }
}
