/*
 * Drives OverlayModel with journal events written as single-quoted JSON and checks the state it
 * builds: organic samples, pinned sites, body values and exploration totals. It also tests the
 * static helpers directly: SurfaceMath escape and distance maths, OverlayRoute measurement and
 * OverlayArrivalClient reply parsing. Model() gives each test a fresh model with a one-entry
 * catalogue, a commander and a current system with address 100, which the later events reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// U9's rules: the overlay model's journal handling (sampling, pins, values), escape guidance,
// route measurement and the EDSM arrival reply.
public class OverlayTests
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    const string Species = "$Codex_Ent_Testus_01_Name;", Variant = "$Codex_Ent_Testus_01_F_Name;";

    /// <summary>
    /// Swaps every single quote for a double quote, so no test string can contain a literal
    /// apostrophe.
    /// </summary>
    static string Q(string json) { return json.Replace('\'', '"'); }
    static Dictionary<string, object> E(string text) { return Json.Deserialize<Dictionary<string, object>>(Q(text)); }

    /// <summary>
    /// The catalogue entry is keyed by the variant token and carries a reward of 1,000,000.
    /// </summary>
    static OverlayModel Model()
    {
        var model = new OverlayModel();
        model.LoadCatalogue(Q("[{'token':'" + Variant + "','species':'Testus Alpha','genus':'Stratum','reward':1000000}]"));
        model.Apply(E("{'event':'Commander','Name':'One'}"), false);
        model.Apply(E("{'event':'Location','StarSystem':'Sol','SystemAddress':100}"), false);
        return model;
    }

    /// <summary>
    /// Every ScanOrganic uses the catalogue variant and system 100, whatever species is passed. The
    /// live flag is passed through unchanged.
    /// </summary>
    static void Organic(OverlayModel model, string stage, int body, bool live, string species = Species)
    {
        model.Apply(E("{'timestamp':'2026-01-01T10:00:00Z','event':'ScanOrganic','ScanType':'" + stage + "','Body':" + body
            + ",'SystemAddress':100,'Species':'" + species + "','Variant':'" + Variant + "'}"), live);
    }

    [Fact]
    public void ScanOrganicStagesCountOneSampleAndRewardACompletedSpeciesOnce()
    {
        var model = Model();
        model.Apply(E("{'event':'Scan','BodyID':5,'BodyName':'Sol 5','PlanetClass':'Icy body','MassEM':1}"), false);
        Organic(model, "Log", 5, false);
        // After one Log stage the sample has count 1, minimum 500, the catalogue reward and name,
        // and the body name from the earlier Scan of body 5.
        var sample = model.Current.sample;
        Assert.Equal(new object[] { 1, 500.0, 1000000.0, "Testus Alpha", "Sol 5" }, new object[] { sample.count, sample.minimum, sample.reward, sample.name, sample.body });
        Organic(model, "Sample", 5, false);
        // A further stage for the same species and body updates the same sample object rather than
        // replacing it.
        Assert.Same(sample, model.Current.sample);
        Assert.Equal(2, sample.count);
        // Analyse is sent twice, yet the count stops at 3 and the reward and completion are
        // credited only once.
        Organic(model, "Analyse", 5, true);
        Organic(model, "Analyse", 5, true);
        Assert.Equal(new object[] { 3, 1000000.0, 1 }, new object[] { sample.count, model.Current.collectedBio, model.Current.samplesCompleted });
        Assert.Equal("Testus Alpha complete. Three samples collected.", model.Notice);
        // A different species replaces the sample. Because this stage is Sample, the new one
        // starts at count 2.
        Organic(model, "Sample", 5, false, "$Codex_Ent_Other_01_Name;");
        Assert.NotSame(sample, model.Current.sample);
        Assert.Equal(2, model.Current.sample.count);
        // Died clears the current sample.
        model.Apply(E("{'event':'Died'}"), false);
        Assert.Null(model.Current.sample);

        // A live scan on foot records where the sample was taken and guides the commander out.
        model.SetStatus(E("{'Flags':2097152,'Flags2':1,'Latitude':10,'Longitude':20,'PlanetRadius':1000000,'BodyName':'Sol 5'}"));
        // The status puts the commander on foot at 10, 20 on Sol 5, so a live Log records that
        // point. Guidance then reports 502 m: the 500 minimum plus the same 2 m margin seen in the
        // single-point escape below.
        Organic(model, "Log", 5, true);
        Assert.Equal(10, model.Current.sample.points.Single().latitude);
        Assert.Equal(502.0, model.Guidance().metres);
    }

    [Fact]
    public void CodexEntriesPinPendingBioSitesOnceUntilAnalysedAndWaypointsNeedAPosition()
    {
        var model = Model();
        // Builds a CodexEntry on body 6 at the given latitude, with the longitude fixed at 20.
        Func<double, string> codex = latitude => "{'event':'CodexEntry','Name':'" + Variant + "','BodyID':6,'BodyName':'Sol 6','SystemAddress':100,'Latitude':" + latitude + ",'Longitude':20}";
        // A codex entry that is not live adds no pin.
        model.Apply(E(codex(10)), false);
        Assert.Empty(model.Current.pins);
        // Repeating the same live spot pins once, and latitude 11 adds a second pin. Both are
        // pending bio pins carrying the species and the 500 minimum.
        model.Apply(E(codex(10)), true);
        model.Apply(E(codex(10)), true);
        model.Apply(E(codex(11)), true);
        Assert.Equal(2, model.Current.pins.Count);
        Assert.All(model.Current.pins, p => Assert.Equal(new object[] { "Testus Alpha", 500.0, true, "bio" }, new object[] { p.species, p.minimum, p.pending, p.kind }));
        // Latitude 95 lies outside the valid range and adds no pin.
        model.Apply(E(codex(95)), true);
        Assert.Equal(2, model.Current.pins.Count);

        // Analysing the species on body 6 clears pending on every pin, and later codex entries for
        // it no longer add pins.
        Organic(model, "Analyse", 6, false);
        Assert.All(model.Current.pins, p => Assert.False(p.pending));
        model.Apply(E(codex(12)), true);
        Assert.Equal(2, model.Current.pins.Count);

        // A manual pin needs a position from the status, so it fails before SetStatus.
        Assert.False(model.Pin("Camp"));
        model.SetStatus(E("{'Flags':2097152,'Latitude':1,'Longitude':2,'PlanetRadius':1000,'BodyName':'Sol 6'}"));
        // A long label is cut to 80 characters, and a null label becomes Waypoint.
        Assert.True(model.Pin(new string('x', 100)));
        Assert.True(model.Pin(null));
        Assert.Equal(new[] { new string('x', 80), "Waypoint" }, model.Current.pins.Skip(2).Select(p => p.label));
    }

    [Fact]
    public void BodyValuesFollowClassMassDiscoveryMappingAndEfficiency()
    {
        // The arguments after the scan are mapped, efficient and odyssey. The result is compared
        // as a whole number.
        Func<string, bool, bool, bool, double> value = (text, mapped, efficient, odyssey) => OverlayModel.PlanetEstimate(E(text), mapped, efficient, odyssey);
        const string Earthlike = "{'PlanetClass':'Earthlike body','MassEM':1,'WasDiscovered':false,'WasMapped':false}";
        // An undiscovered Earthlike of mass 1 is worth 737434 scanned only, and 4433370 with
        // mapping, efficiency and odyssey.
        Assert.Equal(737434, value(Earthlike, false, false, false));
        Assert.Equal(4433370, value(Earthlike, true, true, true));
        // An already discovered terraformable high-metal body of mass 2 is worth 182053, or
        // 1473834 once mapped.
        const string Terraformable = "{'PlanetClass':'High metal content body','TerraformState':'Terraformable','MassEM':2,'WasDiscovered':true,'WasMapped':false}";
        Assert.Equal(182053, value(Terraformable, false, false, false));
        Assert.Equal(1473834, value(Terraformable, true, false, false));
        // Without MassEM the value is 0, even with every bonus. An icy body of mass 1 is worth
        // 500.
        Assert.Equal(0, value("{'PlanetClass':'Icy body'}", true, true, true));
        Assert.Equal(500, value("{'PlanetClass':'Icy body','MassEM':1}", false, false, false));

        var model = Model();
        // Scans body 5 with 19.6133 gravity, maps it using 9 probes against a target of 6, then
        // scans it again without gravity.
        model.Apply(E("{'event':'Scan','BodyID':5,'SystemAddress':100,'PlanetClass':'Icy body','MassEM':1,'WasMapped':true,'SurfaceGravity':19.6133}"), true);
        model.Apply(E("{'event':'SAAScanComplete','BodyID':5,'SystemAddress':100,'ProbesUsed':9,'EfficiencyTarget':6}"), true);
        model.Apply(E("{'event':'Scan','BodyID':5,'SystemAddress':100,'PlanetClass':'Icy body','MassEM':1,'WasMapped':true}"), true);
        var body = model.Current.bodies["100:5"];
        // After these events the body holds: scan value 500, map value 1666, gravity -1 after the
        // second scan, mapped but not efficient, and 1666 added to the exploration total.
        Assert.Equal(new object[] { 500.0, 1666.0, -1.0, true, false, 1666.0 },
            new object[] { body.scanValue, body.mapValue, body.gravity, body.mapped, body.efficient, model.Current.collectedExploration });
    }

    [Fact]
    public void EscapeFindsTheShortestWayOutOrNoneAndRefusesAnotherBody()
    {
        // The commander stands at 0, 0 on a body of radius 1,000,000 m.
        var here = new OverlayPosition { latitude = 0, longitude = 0, radius = 1000000, body = "B", address = "A" };
        Func<double, double, SurfacePoint> at = (lat, lon) => new SurfacePoint { latitude = lat, longitude = lon, body = "B", address = "A" };
        // Escape returns null with no position, no points, zero clearance, a point on another
        // body, or a zero radius.
        Assert.Null(SurfaceMath.Escape(null, new List<SurfacePoint> { at(0, 0) }, 100));
        Assert.Null(SurfaceMath.Escape(here, new List<SurfacePoint>(), 100));
        Assert.Null(SurfaceMath.Escape(here, new List<SurfacePoint> { at(0, 0) }, 0));
        Assert.Null(SurfaceMath.Escape(here, new List<SurfacePoint> { at(0, 0), new SurfacePoint { body = "C", address = "A" } }, 100));
        Assert.Null(SurfaceMath.Escape(new OverlayPosition { radius = 0, body = "B", address = "A" }, new List<SurfacePoint> { at(0, 0) }, 100));
        // 0.1° on a 1,000,000 m radius is π/180 × 0.1 × 1e6 ≈ 1745 m, beyond the 100 m clearance,
        // so the result is clear and 0 m.
        var clear = SurfaceMath.Escape(here, new List<SurfacePoint> { at(0.1, 0) }, 100); // about 1745 m away
        Assert.Equal(new object[] { true, 0.0 }, new object[] { clear.clear, clear.metres });

        // Standing on the only point gives 102 m, the clearance plus 2 m, at bearing 0.
        var single = SurfaceMath.Escape(here, new List<SurfacePoint> { at(0, 0) }, 100);
        Assert.Equal(new object[] { false, 102.0, 0.0 }, new object[] { single.clear, single.metres, single.bearing });
        // Points 50 m north and 50 m east: the shortest way out (about 59 m) is south-west.
        var points = new List<SurfacePoint> { at(0.0028648, 0), at(0, 0.0028648) };
        // 0.0028648° on this radius is about 50 m.
        var escape = SurfaceMath.Escape(here, points, 100);
        Assert.InRange(escape.bearing, 216, 234);
        Assert.InRange(escape.metres, 59, 62);
        // Walks the suggested distance and bearing, then checks that the end point is at least 100
        // m from both points.
        var destination = SurfaceMath.Move(here, escape.metres, escape.bearing, here.radius);
        Assert.All(points, p => Assert.True(SurfaceMath.Distance(destination, p, here.radius) >= 100));
    }

    [Fact]
    public void RouteMeasuresJumpsFindsNextSystemAndFlagsBoostedJumps()
    {
        var model = Model();
        Func<string, string, string, Dictionary<string, object>> row = (name, address, position) =>
            E("{'StarSystem':'" + name + "','SystemAddress':" + address + (position == null ? "" : ",'StarPos':" + position) + ",'StarClass':'K'}");
        // The jumps are 5 (from 0,0,0 to 3,4,0) and 12 (up z), a total of 17. The current stop is
        // Sol, at index 1, because the model's system address is 100, and the next stop is 2.
        model.Route = new List<Dictionary<string, object>> { row("A", "1", "[0,0,0]"), row("Sol", "100", "[3,4,0]"), row("C", "3", "[3,4,12]") };
        var route = new OverlayRoute(model);
        Assert.Equal(new object[] { true, 17.0, 1, 2 }, new object[] { route.measured, route.total, route.current, route.next });
        // Stops are cumulative fractions of the total: 0, 5/17 and 1.
        Assert.Equal(new[] { 0, 5.0 / 17, 1 }, route.stops);
        // For the 12 ly jump into stop 2, range 11.9 counts as boosted and 11.95 does not. Stop 0
        // has no jump before it.
        Assert.True(route.Boosted(2, 11.9));
        Assert.False(route.Boosted(2, 11.95));
        Assert.False(route.Boosted(0, 1));
        // An FSD target that is not on the route gives next -1. A target on the route gives its
        // index.
        model.Apply(E("{'event':'FSDTarget','Name':'Elsewhere','SystemAddress':9}"), false);
        Assert.Equal(-1, new OverlayRoute(model).next);
        model.Apply(E("{'event':'FSDTarget','Name':'A','SystemAddress':1}"), false);
        Assert.Equal(0, new OverlayRoute(model).next);

        // A missing StarPos or a two-element one leaves the route unmeasured, with total 0, stops
        // spaced evenly by index, and no boosted jumps.
        model.Route = new List<Dictionary<string, object>> { row("A", "1", "[0,0,0]"), row("Sol", "100", null), row("C", "3", "[1,1]"), row("D", "4", "[9,9,9]") };
        route = new OverlayRoute(model);
        Assert.Equal(new object[] { false, 0.0, false }, new object[] { route.measured, route.total, route.Boosted(3, 1) });
        Assert.Equal(new[] { 0, 1.0 / 3, 2.0 / 3, 1 }, route.stops);
        // Of K, DA and Y, only K counts as scoopable.
        Assert.Equal(new[] { true, false, false }, new[] { "K", "DA", "Y" }.Select(OverlayRoute.Scoopable));
    }

    [Fact]
    public void ArrivalReplyIsKnownOnlyForTheRequestedSystem()
    {
        // Parses every reply against the requested name Sol and id 10.
        Func<string, OverlayArrival> parse = text => OverlayArrivalClient.Parse(Q(text), "Sol", "10");
        // An empty object or an empty array is unknown. A mismatched id or name, or an array with
        // content, is unavailable.
        Assert.Equal("unknown", parse("{}").status);
        Assert.Equal("unknown", parse("[]").status);
        Assert.Equal("unavailable", parse("{'id64':11,'name':'Sol'}").status);
        Assert.Equal("unavailable", parse("{'id64':10,'name':'Other'}").status);
        Assert.Equal("unavailable", parse("[1]").status);

        // The name matches regardless of case. The date is read as UTC and the traffic counts as
        // longs, keeping -1.
        var known = parse("{'id64':10,'name':'SOL','discovery':{'commander':'Cmdr X','date':'2015-01-02 03:04:05'},'traffic':{'day':3,'week':-1}}");
        Assert.Equal(new object[] { "known", "Cmdr X", new DateTime(2015, 1, 2, 3, 4, 5, DateTimeKind.Utc), 3L, -1L },
            new object[] { known.status, known.discoverer, known.discovered, known.day, known.week });
        Assert.Equal(DateTimeKind.Utc, known.discovered.Value.Kind);
        // The line uses the requested name Sol, not the SOL spelling from the reply.
        Assert.Equal("EDSM · Sol · first recorded by Cmdr X", known.DiscoveryLine);
        // The 2013 date, the 2999 date and the T-separated form all leave discovered null.
        foreach (var date in new[] { "2013-12-31 23:59:59", "2999-01-01 00:00:00", "2015-01-02T03:04:05" })
            Assert.Null(parse("{'id64':10,'name':'Sol','discovery':{'date':'" + date + "'}}").discovered);
    }
}
