using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Core.Engines;

/// <summary>
/// Guesses the kind of project from keywords in its project, WBS and activity names,
/// so reports can give examples that fit it (e.g., a waiting-period activity instead of a lag).
/// </summary>
public static class ProjectTypeClassifier
{
    public enum ProjectType { General, Building, Industrial, Infrastructure }

    /// <summary>
    /// Entry order decides ties, because Classify replaces the best type only on strictly more
    /// hits. With equal counts, Building beats Industrial, and Industrial beats Infrastructure.
    /// </summary>
    private static readonly (ProjectType Type, string[] Keywords)[] Keywords =
    {
        (ProjectType.Building, new[] { "building", "concrete", "foundation", "slab", "formwork", "rebar", "masonry", "facade", "roofing" }),
        (ProjectType.Industrial, new[] { "plant", "piping", "refinery", "pump", "vessel", "hydrotest", "commissioning", "compressor", "pipeline" }),
        (ProjectType.Infrastructure, new[] { "road", "bridge", "highway", "tunnel", "railway", "paving", "asphalt", "culvert", "earthworks" }),
    };

    /// <summary>Kind whose keywords occur most often in the file's names; General when none does.</summary>
    public static ProjectType Classify(XerFile xer)
    {
        // Names are lowercased, and all keywords are lowercase, so the Contains match ignores case
        // in the names.
        var names = xer.Projects.Select(p => p.ProjectName)
            .Concat(xer.WbsNodes.Select(w => w.WbsName))
            .Concat(xer.Activities.Select(a => a.ActivityName))
            .Select(n => n.ToLowerInvariant())
            .ToList();

        var best = ProjectType.General;
        var bestHits = 0;
        foreach (var (type, words) in Keywords)
        {
            // This counts names, not keyword occurrences. A name holding several keywords of one
            // type counts once, and the match is by substring, so "plant" also matches inside a
            // longer word.
            var hits = names.Count(n => words.Any(n.Contains));
            // The comparison is strict, so a type with zero hits never replaces General.
            if (hits > bestHits)
            {
                best = type;
                bestHits = hits;
            }
        }
        return best;
    }

    /// <summary>Short code for file names.</summary>
    public static string TypeCode(ProjectType type) => type switch
    {
        ProjectType.Building => "BLD",
        ProjectType.Industrial => "IND",
        ProjectType.Infrastructure => "INF",
        _ => "GEN"
    };

    /// <summary>Name of an activity that stands for a waiting period, in the given Lang language (English otherwise).</summary>
    public static string LagExample(ProjectType type, string langCode)
    {
        // Tuple order is en, ar, de, es, fr, ja, and every row must keep that order to line up
        // with the switch below.
        var (en, ar, de, es, fr, ja) = type switch
        {
            ProjectType.Building => ("Concrete Curing", "معالجة الخرسانة", "Betonaushärtung", "Curado del hormigón", "Cure du béton", "コンクリート養生"),
            ProjectType.Industrial => ("Equipment Delivery", "توريد المعدات", "Gerätelieferung", "Entrega de equipos", "Livraison des équipements", "機器納入"),
            ProjectType.Infrastructure => ("Permit Approval", "اعتماد التصاريح", "Genehmigungsverfahren", "Aprobación de permisos", "Approbation des permis", "許可承認"),
            _ => ("Waiting Period", "فترة انتظار", "Wartezeit", "Período de espera", "Période d'attente", "待機期間")
        };
        // The code must match exactly, so "AR" or "de-DE" get the English name.
        return langCode switch
        {
            "ar" => ar,
            "de" => de,
            "es" => es,
            "fr" => fr,
            "ja" => ja,
            _ => en
        };
    }
}
