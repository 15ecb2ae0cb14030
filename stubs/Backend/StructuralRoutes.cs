// Stand-in for the maker's structural analysis service (SustainabilityEngine:BaseUrl, /api/structural/...): accepts
// an analysis job (an analytical model, or a physical model), answers its status, and works out each member's and
// plate's utilisation with a simple rule from the submitted model — no frame analysis:
//   design load   w = γG·gk + γQ·qk (kN/m²); gk from the model's floor plates (thickness × density), qk the live load
//   beams         M = (w·b + self weight)·L²/8, b = half the largest bay span (the longest beam); ratio = M / (W·fd)
//   columns       N = Σ over the floors at or above the column top of w·(floor area / columns reaching that floor);
//                 ratio = N / (A·fd)
//   floor plates  one-way bending over the shorter side (at most the largest bay span): ratio = (6·w·L²/8 / t²) / fd
//   wall plates   N per metre from the floors above over half a bay: ratio = (N / t) / fd
// fd comes from the material class (and the request's fallback strengths and partial factors). Each rated element gets
// a capacity trace (demand, capacity, the rule's inputs and its working), keyed by Revit element id; an element split
// into several members keeps its governing one. A member whose section had to be assumed (span/15) is answered as
// "assumed_section", with the reason.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Backend;

public static class StructuralRoutes
{
    private sealed class Job
    {
        public required string Id;
        public string Status = "Queued";
        public string? Error;
        public object? Result;
        public DateTime CreatedAt = DateTime.UtcNow;
        public DateTime? StartedAt, FinishedAt;
    }

    private sealed record Bar(int Id, long RevitId, double[] A, double[] B, string Class, double FyMpa, double AreaM2, double ModulusM3, double Density, string? Assumed);
    private sealed record Panel(int Id, long RevitId, List<double[]> Points, double ThicknessM, string Class, double FyMpa, double Density);
    private sealed record Settings(double LiveLoad, double MaxBay, double GammaG, double GammaQ, double SteelFy, double ConcreteFck,
        double GammaM0, double AlphaCc, double GammaC, double FallbackThickness, double FallbackDensity);

    private static readonly ConcurrentDictionary<string, Job> Jobs = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/structural/analyze", (JsonElement body) => Submit(body, fromPhysical: false));
        app.MapPost("/api/structural/analyze-from-physical", (JsonElement body) => Submit(body, fromPhysical: true));
        app.MapGet("/api/structural/jobs/{id}", (string id) =>
            Jobs.TryGetValue(id, out var job)
                ? Results.Ok(new { job_id = job.Id, status = job.Status, error = job.Error, result = job.Result, created_at = job.CreatedAt, started_at = job.StartedAt, finished_at = job.FinishedAt })
                : Results.NotFound(new { error = "No such job." }));
    }

    private static IResult Submit(JsonElement body, bool fromPhysical)
    {
        var job = new Job { Id = Guid.NewGuid().ToString("N") };
        var request = body.Clone();
        Jobs[job.Id] = job;
        _ = Task.Run(() =>
        {
            job.StartedAt = DateTime.UtcNow;
            job.Status = "Running";
            try
            {
                job.Result = fromPhysical ? AnalyzePhysical(request) : AnalyzeModel(request);
                job.Status = "Succeeded";
            }
            catch (Exception ex)
            {
                job.Error = "The submitted model could not be analysed: " + ex.Message;
                job.Status = "Failed";
            }
            job.FinishedAt = DateTime.UtcNow;
        });
        return Results.Accepted($"/api/structural/jobs/{job.Id}", new { job_id = job.Id, status_url = $"/api/structural/jobs/{job.Id}" });
    }

    // ── The analytical model (SkyCiv JSON, metres, Y up) ─────────────────────
    private static object AnalyzeModel(JsonElement request)
    {
        var s = ReadSettings(request);
        var model = request.GetProperty("Model");
        var nodes = Obj(model, "nodes").ToDictionary(n => n.Name, n => new[] { Num(n.Value, "x"), Num(n.Value, "y"), Num(n.Value, "z") });
        var materials = Obj(model, "materials").ToDictionary(m => m.Name, m => m.Value);
        var memberRevit = Obj(request, "MemberToRevitId").ToDictionary(p => p.Name, p => p.Value.GetInt64());
        var plateRevit = Obj(request, "PlateToRevitId").ToDictionary(p => p.Name, p => p.Value.GetInt64());
        var memberMaterial = Obj(request, "MemberMaterialIds").ToDictionary(p => p.Name, p => p.Value.ToString());
        var warnings = new List<string>();

        (string Class, double Fy, double Density) MaterialOf(string? id) =>
            id != null && materials.TryGetValue(id, out var m)
                ? (Text(m, "class") ?? "steel", Opt(m, "yield_strength") is { } fy && fy > 0 ? fy : 0, Num(m, "density"))
                : ("steel", 0, 7850);

        var bars = new List<Bar>();
        foreach (var m in Obj(model, "members"))
        {
            if (!int.TryParse(m.Name, out int id) || !nodes.TryGetValue(Num(m.Value, "node_A").ToString(), out var a) || !nodes.TryGetValue(Num(m.Value, "node_B").ToString(), out var b)) continue;
            var sectionId = Num(m.Value, "section_id").ToString();
            var section = model.TryGetProperty("sections", out var secs) && secs.TryGetProperty(sectionId, out var sec) ? sec : (JsonElement?)null;
            var matId = memberMaterial.TryGetValue(m.Name, out var mm) ? mm : section is { } sc && sc.TryGetProperty("material_id", out var smi) ? smi.ToString() : null;
            var (cls, fy, density) = MaterialOf(matId);
            double length = Dist(a, b), area, modulus;
            string? assumed = null;
            if (section is { } sp && Opt(sp, "area") is { } A && A > 0 && Math.Max(Num(sp, "Iz"), Num(sp, "Iy")) is var I && I > 0)
            {
                // The rectangle with the same area and second moment: d = √(12·I/A), W = 2·I/d.
                area = A;
                modulus = 2 * I / Math.Sqrt(12 * I / A);
            }
            else if (section is { } st && st.TryGetProperty("info", out var info) && TemplateProperties(info) is { } tp)
                (area, modulus) = tp;
            else
            {
                // No properties given: a rectangle span/15 deep and half as wide.
                double d = Math.Max(length / 15, 0.1), w = d / 2;
                area = w * d;
                modulus = w * d * d / 6;
                warnings.Add(assumed = $"Member {id}: section {sectionId} gives no area or second moment; a span/15-deep rectangle was assumed.");
            }
            bars.Add(new Bar(id, memberRevit.GetValueOrDefault(m.Name), a, b, cls, fy, area, modulus, density, assumed));
        }

        var panels = new List<Panel>();
        foreach (var p in Obj(model, "plates"))
        {
            if (!int.TryParse(p.Name, out int id)) continue;
            var pts = p.Value.GetProperty("nodes").EnumerateArray().Select(n => nodes.GetValueOrDefault(n.ToString())).Where(n => n != null).Select(n => n!).ToList();
            var (cls, fy, density) = MaterialOf(p.Value.TryGetProperty("material_id", out var pm) ? pm.ToString() : null);
            panels.Add(new Panel(id, plateRevit.GetValueOrDefault(p.Name), pts, Num(p.Value, "thickness"), cls, fy, density));
        }

        bool supported = Obj(model, "supports").Any();
        return Check(bars, panels, s, warnings, supported ? null : "The model has no supports.");
    }

    // ── The physical model (PhysicalModel JSON, metres, Y up; sections in mm) ──
    private static object AnalyzePhysical(JsonElement request)
    {
        var s = ReadSettings(request);
        var physical = request.GetProperty("Physical");
        var materials = Obj(physical, "Materials").ToDictionary(m => m.Name, m => m.Value);
        var sections = Obj(physical, "Sections").ToDictionary(m => m.Name, m => m.Value);
        var warnings = new List<string>();
        (string, double) MaterialOf(JsonElement e) =>
            materials.TryGetValue(Num(e, "MaterialId").ToString(), out var m) ? (Text(m, "Class") ?? "steel", Num(m, "Density")) : ("steel", 7850);

        int next = 1;
        var bars = new List<Bar>();
        foreach (var m in Obj(physical, "LinearMembers"))
        {
            double[] a = Pt(m.Value.GetProperty("StartPoint")), b = Pt(m.Value.GetProperty("EndPoint"));
            var (cls, density) = MaterialOf(m.Value);
            double length = Dist(a, b);
            double w = 0, d = 0;
            string? assumed = null;
            if (sections.TryGetValue(Num(m.Value, "SectionId").ToString(), out var sec)) { w = Num(sec, "Width") / 1000; d = Num(sec, "Height") / 1000; }
            if (w <= 0 || d <= 0)
            {
                d = Math.Max(length / 15, 0.1); w = d / 2;
                warnings.Add(assumed = $"Member {Text(m.Value, "Id")}: no section size; a span/15-deep rectangle was assumed.");
            }
            bars.Add(new Bar(next++, (long)Num(m.Value, "RevitElementId"), a, b, cls, 0, w * d, w * d * d / 6, density, assumed));
        }
        var panels = new List<Panel>();
        foreach (var p in Obj(physical, "PlateElements"))
        {
            var (cls, density) = MaterialOf(p.Value);
            panels.Add(new Panel(next++, (long)Num(p.Value, "RevitElementId"), p.Value.GetProperty("Vertices").EnumerateArray().Select(Pt).ToList(), Num(p.Value, "Thickness"), cls, 0, density));
        }
        return Check(bars, panels, s, warnings, null);
    }

    // ── The rule ─────────────────────────────────────────────────────────────
    private static object Check(List<Bar> bars, List<Panel> panels, Settings s, List<string> warnings, string? unstable)
    {
        double Fd(string cls, double fy) => cls.ToLowerInvariant() switch
        {
            "concrete" => s.AlphaCc * s.ConcreteFck / s.GammaC,
            "wood" or "timber" => 24 / 1.3,
            "masonry" => 5 / 2.5,
            "aluminium" or "aluminum" => (fy > 0 ? fy : 160) / 1.1,
            "other" => 10,
            _ => (fy > 0 ? fy : s.SteelFy) / s.GammaM0,
        };

        // Floors: horizontal plates by elevation, with their plan area.
        bool Flat(Panel p) => p.Points.Count >= 3 && Math.Abs(Normal(p.Points)[1]) > 0.9;
        var floors = panels.Where(Flat).GroupBy(p => Math.Round(p.Points.Average(q => q[1]), 1))
            .ToDictionary(g => g.Key, g => g.Sum(p => PlanArea(p.Points)));
        double gk = panels.Where(Flat).Select(p => p.ThicknessM * (p.Density > 0 ? p.Density : s.FallbackDensity) * 9.81 / 1000).DefaultIfEmpty(s.FallbackThickness * s.FallbackDensity * 9.81 / 1000).Average();
        double w = s.GammaG * gk + s.GammaQ * s.LiveLoad;

        bool Vertical(Bar b) => Math.Abs(b.B[1] - b.A[1]) > 0.8 * Dist(b.A, b.B);
        double bay = bars.Where(b => !Vertical(b)).Select(b => Dist(b.A, b.B)).DefaultIfEmpty(s.MaxBay).Max() / 2;
        var columnTops = bars.Where(Vertical).Select(b => Math.Round(Math.Max(b.A[1], b.B[1]), 1)).ToList();
        double FloorsAbove(double top) => floors.Where(f => f.Key >= top - 0.6)
            .Sum(f => f.Value / Math.Max(1, columnTops.Count(t => Math.Abs(t - f.Key) <= 0.6)));
        int LevelsAbove(double top) => Math.Max(1, floors.Keys.Count(k => k >= top - 0.6));

        var traces = new Dictionary<long, (double Ratio, object Trace)>();
        void Keep(long revitId, double ratio, object trace)
        {
            if (!traces.TryGetValue(revitId, out var t) || t.Ratio < ratio) traces[revitId] = (ratio, trace);
        }

        var memberResults = new Dictionary<string, object>();
        foreach (var b in bars)
        {
            double fd = Fd(b.Class, b.FyMpa), axial = 0, bending = 0, L = Dist(b.A, b.B), demand, capacity;
            (string, double, string)[] inputs;
            (string, string, string) step;
            bool column = Vertical(b);
            if (column)
            {
                double trib = FloorsAbove(Math.Round(Math.Max(b.A[1], b.B[1]), 1));
                demand = w * trib;
                capacity = b.AreaM2 * fd * 1000;
                axial = demand / capacity;
                inputs = new[] { ("L", L, "m"), ("A", b.AreaM2, "m²"), ("f_d", fd, "MPa"), ("w", w, "kN/m²"), ("A_trib", trib, "m²") };
                step = ("N_Ed = w·A_trib", $"{F(w)} × {F(trib)}", $"{F(demand)} kN");
            }
            else
            {
                double q = w * bay + s.GammaG * b.AreaM2 * (b.Density > 0 ? b.Density : 2500) * 9.81 / 1000;
                double span = Math.Sqrt(Math.Pow(b.B[0] - b.A[0], 2) + Math.Pow(b.B[2] - b.A[2], 2));
                demand = q * span * span / 8;
                capacity = b.ModulusM3 * fd * 1000;
                bending = demand / capacity;
                inputs = new[] { ("L", span, "m"), ("W", b.ModulusM3, "m³"), ("f_d", fd, "MPa"), ("q", q, "kN/m") };
                step = ("M_Ed = q·L²/8", $"{F(q)} × {F(span)}² / 8", $"{F(demand)} kNm");
            }
            double ratio = Math.Round(Math.Max(axial, bending), 4);
            Keep(b.RevitId, ratio, column
                ? Trace(b.RevitId, "column", "Axial", ("N_Ed", demand), ("N_Rd", capacity), "kN", ratio, inputs, b.Assumed, step, ("N_Rd = A·f_d", $"{F(b.AreaM2)} × {F(fd)} × 1000", $"{F(capacity)} kN"))
                : Trace(b.RevitId, "beam", "Bending", ("M_Ed", demand), ("M_Rd", capacity), "kNm", ratio, inputs, b.Assumed, step, ("M_Rd = W·f_d", $"{F(b.ModulusM3)} × {F(fd)} × 1000", $"{F(capacity)} kNm")));
            memberResults[b.Id.ToString()] = new
            {
                member_id = b.Id, revit_element_id = b.RevitId,
                axial_ratio = Math.Round(axial, 4), bending_y_ratio = Math.Round(bending, 4), bending_z_ratio = 0.0,
                shear_y_ratio = 0.0, shear_z_ratio = 0.0, combined_ratio = ratio,
                governing_mode = axial >= bending ? "axial" : "bending", governing_load_combo = 1,
                governing_check = axial >= bending ? "N/(A·fd)" : "M/(W·fd)",
                status = Status(ratio), status_color = Colour(ratio), reliability = b.Assumed == null ? "reliable" : "assumed_section", reliability_reason = b.Assumed,
            };
        }

        var plateResults = new Dictionary<string, object>();
        foreach (var p in panels)
        {
            if (p.Points.Count < 3 || p.ThicknessM <= 0) { warnings.Add($"Plate {p.Id}: no outline or thickness; not assessed."); continue; }
            double fd = Fd(p.Class, p.FyMpa), sigma, t = p.ThicknessM;
            (string, double, string)[] inputs;
            (string, string, string) step;
            if (Flat(p))
            {
                double sx = p.Points.Max(q => q[0]) - p.Points.Min(q => q[0]), sz = p.Points.Max(q => q[2]) - p.Points.Min(q => q[2]);
                double span = Math.Min(Math.Min(sx, sz), s.MaxBay);
                sigma = 6 * (w * span * span / 8) / (t * t) / 1000;
                inputs = new[] { ("L", span, "m"), ("t", t, "m"), ("f_d", fd, "MPa"), ("w", w, "kN/m²") };
                step = ("σ = 6·(w·L²/8) / t²", $"6 × ({F(w)} × {F(span)}² / 8) / {F(t)}² / 1000", $"{F(sigma)} MPa");
            }
            else
            {
                int levels = LevelsAbove(Math.Round(p.Points.Max(q => q[1]), 1));
                sigma = w * bay * levels / t / 1000;
                inputs = new[] { ("t", t, "m"), ("f_d", fd, "MPa"), ("w", w, "kN/m²"), ("b", bay, "m"), ("floors above", levels, "") };
                step = ("σ = w·b·floors / t", $"{F(w)} × {F(bay)} × {levels} / {F(t)} / 1000", $"{F(sigma)} MPa");
            }
            double ratio = Math.Round(sigma / fd, 4);
            Keep(p.RevitId, ratio, Trace(p.RevitId, Flat(p) ? "floor" : "wall", Flat(p) ? "Bending" : "Compression", ("σ_Ed", sigma), ("f_d", fd), "MPa", ratio, inputs, null, step));
            plateResults[p.Id.ToString()] = new
            {
                plate_id = p.Id, revit_element_id = p.RevitId, von_mises_ratio = ratio, combined_ratio = ratio,
                governing_mode = Flat(p) ? "bending" : "compression", governing_check = Flat(p) ? "6M/t²" : "N/t",
                status = Status(ratio), status_color = Colour(ratio), reliability = "reliable",
            };
        }

        return new
        {
            success = true,
            member_results = memberResults,
            plate_results = plateResults,
            traces = traces.ToDictionary(t => t.Key, t => t.Value.Trace),
            stability = new { status = unstable == null ? "stable" : "unstable", reason = unstable },
            analysis_status = "completed",
            warnings,
            model_quality_notes = new[] { $"Design load {w:F2} kN/m² (gk {gk:F2}, qk {s.LiveLoad:F2}); {floors.Count} floor level(s)." },
        };
    }

    /// <summary>Area (m²) and elastic modulus (m³) of a template section; its dimensions are in mm.</summary>
    private static (double, double)? TemplateProperties(JsonElement info)
    {
        if (!info.TryGetProperty("dimensions", out var d)) return null;
        double D(string k) => Num(d, k) / 1000;
        switch (Text(info, "shape"))
        {
            case "rectangle" when D("b") > 0 && D("h") > 0:
                return (D("b") * D("h"), D("b") * D("h") * D("h") / 6);
            case "circle" when D("D") > 0:
                return (Math.PI * D("D") * D("D") / 4, Math.PI * Math.Pow(D("D"), 3) / 32);
            case "ibeam" or "channel" when D("h") > 0 && D("TFw") > 0:
            {
                double h = D("h"), bt = D("TFw"), tt = D("TFt"), bb = D("BFw"), tb = D("BFt"), tw = D("Wt"), web = h - tt - tb;
                double area = bt * tt + bb * tb + web * tw;
                // Flanges about the mid-depth plus the web.
                double i = bt * tt * Math.Pow(h / 2 - tt / 2, 2) + bb * tb * Math.Pow(h / 2 - tb / 2, 2) + tw * Math.Pow(web, 3) / 12;
                return area > 0 && i > 0 ? (area, 2 * i / h) : null;
            }
            default:
                return null;
        }
    }

    /// <summary>A rated element's calc sheet as the client reads it (CapacityTrace, snake_case): the demand against the
    /// capacity, the rule's inputs and its working, ending with the ratio.</summary>
    private static object Trace(long revitId, string type, string check, (string Label, double Value) demand, (string Label, double Value) capacity,
        string unit, double ratio, (string Label, double Value, string Unit)[] inputs, string? assumed, params (string Formula, string Substitution, string Result)[] steps) => new
    {
        revit_element_id = revitId, element_type = type, check_type = check,
        demand_label = demand.Label, demand_value = demand.Value, demand_unit = unit,
        capacity_label = capacity.Label, capacity_value = capacity.Value, capacity_unit = unit, ratio,
        inputs = inputs.Select(i => new { label = i.Label, value = F(i.Value), unit = i.Unit }),
        steps = steps.Append((Formula: $"{demand.Label} / {capacity.Label}", Substitution: $"{F(demand.Value)} / {F(capacity.Value)}", Result: F(ratio)))
            .Select(st => new { formula = st.Formula, substitution = st.Substitution, result = st.Result }),
        reliability = assumed == null ? "reliable" : "assumed_section", reliability_reason = assumed,
    };
    private static string F(double v) => v.ToString("G4", CultureInfo.InvariantCulture);

    private static string Status(double ratio) => ratio < 0.65 ? "Underutilised" : ratio <= 0.8 ? "Optimal" : "Overstressed";
    private static string Colour(double ratio) => ratio < 0.65 ? "#D97706" : ratio <= 0.8 ? "#2D9A63" : "#EF4444";

    private static Settings ReadSettings(JsonElement request)
    {
        var p = request.TryGetProperty("Parameters", out var ps) && ps.ValueKind == JsonValueKind.Object ? ps : default;
        double Get(string name, double fallback) => p.ValueKind == JsonValueKind.Object && Opt(p, name) is { } v && v > 0 ? v : Opt(request, name) is { } r && r > 0 ? r : fallback;
        return new Settings(Get("LiveLoad_kNm2", 2.0), Get("MaxBaySpan_m", 7.0), Get("UlsDeadLoadFactor", 1.35), Get("UlsLiveLoadFactor", 1.5),
            Get("FallbackSteelYield_MPa", 355), Get("FallbackConcreteStrength_MPa", 30), Get("SteelGammaM0", 1.0), Get("ConcreteAlphaCc", 0.85),
            Get("ConcreteGammaC", 1.5), Get("FallbackPlateThickness_m", 0.2), Get("FallbackConcreteDensity_kgm3", 2400));
    }

    private static IEnumerable<JsonProperty> Obj(JsonElement e, string name) =>
        e.TryGetProperty(name, out var o) && o.ValueKind == JsonValueKind.Object ? o.EnumerateObject() : Enumerable.Empty<JsonProperty>();
    private static double? Opt(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    private static double Num(JsonElement e, string name) => Opt(e, name) ?? 0;
    private static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static double[] Pt(JsonElement e) => new[] { Num(e, "X"), Num(e, "Y"), Num(e, "Z") };
    private static double Dist(double[] a, double[] b) => Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2) + Math.Pow(b[2] - a[2], 2));
    /// <summary>The unit normal of a polygon (Newell's method).</summary>
    private static double[] Normal(List<double[]> p)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            double[] a = p[i], b = p[(i + 1) % p.Count];
            x += (a[1] - b[1]) * (a[2] + b[2]);
            y += (a[2] - b[2]) * (a[0] + b[0]);
            z += (a[0] - b[0]) * (a[1] + b[1]);
        }
        double len = Math.Sqrt(x * x + y * y + z * z);
        return len < 1e-12 ? new double[3] : new[] { x / len, y / len, z / len };
    }

    private static double PlanArea(List<double[]> p)
    {
        double s = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += p[j][0] * p[i][2] - p[i][0] * p[j][2];
        return Math.Abs(s) / 2;
    }
}
