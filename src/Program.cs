/*
 * Keeps per-commander overlay state built from two feeds: status snapshots passed to SetStatus and
 * journal events passed to Apply, both read through OverlayJson. Most state lives in the Ledger
 * entry for the current commander, keyed by the lower-cased name. SetStatus decodes flag words and
 * a validated surface position, raises departure reminders, places vehicle markers, extends a
 * movement trail and finishes pending handheld-sample captures. Apply switches commanders and
 * tracks vehicles, systems, raw materials, body scans and organic sampling. Read-only members such
 * as Bodies, BioMarkers, SamplingProblem, RadarSampleNotice and Guidance turn that state into
 * display text and markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Overlay state and fail-soft ledger
class OverlayModel {
    /// <summary>
    /// Last raw status snapshot. SetStatus replaces it whole on every call.
    /// </summary>
    internal Dictionary<string, object> Status = new Dictionary<string, object>();
    /// <summary>
    /// Persisted per-commander data. The constructor always sets it, using the saved ledger or a
    /// new empty one.
    /// </summary>
    internal OverlayLedger Ledger;
    internal OverlayPosition Position;
    /// <summary>
    /// Arrival time of the last status snapshot. StatusFresh compares it with the current UTC time,
    /// and ClearStatus sets it to MinValue to force staleness.
    /// </summary>
    internal DateTime StatusReceived;
    /// <summary>
    /// Externally supplied survey summary. It is only used when SummaryMatches confirms it has the
    /// current commander and system address.
    /// </summary>
    internal Dictionary<string, object> Summary = new Dictionary<string, object>();
    internal DateTime SummaryReceived;
    /// <summary>
    /// Sink for sampling trace text. It defaults to a no-op so callers may leave it unset.
    /// </summary>
    internal Action<string> Diagnostic = message => {};
    /// <summary>
    /// Sample waiting for a position fix after a live ScanOrganic. CaptureSamplePosition clears it
    /// once a point is captured or the deadline passes.
    /// </summary>
    OverlaySample awaitingSample;
    /// <summary>
    /// Body the awaiting sample was scanned on. Position.body must equal its name before a point is
    /// recorded.
    /// </summary>
    OverlayBody awaitingBody;
    /// <summary>
    /// End of the two-second capture window set in Apply.
    /// </summary>
    DateTime samplePositionDeadline;
    /// <summary>
    /// Backing list for Route while no commander is selected. It is never replaced, so callers
    /// holding the reference see later changes.
    /// </summary>
    readonly List<Dictionary<string, object>> emptyRoute = new List<Dictionary<string, object>>();
    internal int NoticeSequence;
    internal int Focus;
    internal long Flags;
    internal long Flags2;
    internal DateTime NoticeUntil;
    internal string Notice = "";
    internal string Problem = "";
    internal string NextSystem = "";
    internal string NextStar = "";
    internal string NextAddress = "";
    /// <summary>
    /// Body id from the status Destination field when it lies in the current system, or -1 when
    /// there is none.
    /// </summary>
    internal int TargetBody = -1;
    /// <summary>
    /// Catalogue rows keyed by normalised token. A later duplicate token overwrites an earlier one.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, object>> species = new Dictionary<string, Dictionary<string, object>>();
    /// <summary>
    /// When the embedded catalogue is absent the species table stays empty and Problem stays blank.
    /// Only a failure while reading or parsing sets Problem.
    /// </summary>
    internal OverlayModel(OverlayLedger saved = null) {
        Ledger = saved ?? new OverlayLedger();
        try {
            using (Stream stream = typeof(OverlayModel).Assembly.GetManifestResourceStream("FieldAtlas.Catalogue")) {
                if (stream != null) {
                    using (StreamReader reader = new StreamReader(stream)) { LoadCatalogue(reader.ReadToEnd()); }
                }
            }
        } catch { Problem = "Species reference unavailable"; }
    }
    /// <summary>
    /// Each row is indexed under OverlayJson.Token of its "token" field. A missing field maps to
    /// the token of the empty string.
    /// </summary>
    internal void LoadCatalogue(string text) {
        foreach (Dictionary<string, object> row in OverlayJson.Rows(OverlayJson.New().DeserializeObject(text)))
            species[OverlayJson.Token(OverlayJson.Str(row, "token", ""))] = row;
    }

    // Current-location presentation
    internal IEnumerable<OverlayBody> Bodies {
        // Only bodies whose address equals the current system address are listed, so bodies
        // recorded in earlier systems stay stored but hidden.
        get { return Current == null ? Enumerable.Empty<OverlayBody>() : Current.bodies.Values.Where(b => b.address == Current.address); }
    }
    internal List<Dictionary<string, object>> Route {
        // The getter returns the live journey list rather than a copy, so Route.Clear() in Apply
        // empties the stored route in place.
        get { return Current == null ? emptyRoute : Current.journey; }
        set {
            // With no commander the value is copied into emptyRoute, which keeps the same list
            // object that the getter returns.
            if (Current != null) { Current.journey = value; return; }
            emptyRoute.Clear(); emptyRoute.AddRange(value);
        }
    }
    internal bool OnFoot { get { return (Flags2 & 1) != 0; } }
    internal bool InSrv { get { return (Flags & 0x4000000) != 0; } }
    internal bool InFighter { get { return (Flags & 0x2000000) != 0; } }
    /// <summary>
    /// Main-ship control needs its own flag bit set and every other control mode ruled out,
    /// including two Flags2 bits beyond those OnFoot uses.
    /// </summary>
    internal bool InMainShip { get { return (Flags & 0x1000000) != 0 && !OnFoot && !InSrv && !InFighter && (Flags2 & 6) == 0; } }
    internal bool Docked { get { return (Flags & 1) != 0; } }
    internal bool Landed { get { return (Flags & 2) != 0; } }
    internal bool InHyperspace { get { return (Flags & 0x40000000) != 0; } }
    internal bool Online { get { return Ledger.online; } set { Ledger.online = value; } }
    internal bool Odyssey { get { return Ledger.odyssey; } set { Ledger.odyssey = value; } }
    /// <summary>
    /// A snapshot counts as fresh for three seconds after it arrives. Callers that act on Position
    /// pair this check with it.
    /// </summary>
    internal bool StatusFresh { get { return DateTime.UtcNow - StatusReceived < TimeSpan.FromSeconds(3); } }
    internal bool SurfaceContext {
        // Surface guidance is offered only with a fresh status, a surface position, GuiFocus 0,
        // not docked, not in hyperspace, and every Flags2 bit in the 24586 mask clear.
        get { return StatusFresh && Surface && Focus == 0 && !Docked && !InHyperspace && (Flags2 & 24586) == 0; }
    }
    internal bool MainShipContext { get { return StatusFresh && Online && InMainShip; } }
    /// <summary>
    /// Setting StatusReceived to MinValue makes StatusFresh false until the next SetStatus.
    /// </summary>
    internal void ClearStatus() { StatusReceived = DateTime.MinValue; Position = null; TargetBody = -1; }
    // Keep the recorded route while only the traversal progress changes.
    internal void SetRoute(List<Dictionary<string, object>> route) {
        // Finds where the new route's first system appears in the recorded route. An empty new
        // route gives -1 and goes straight to replacement.
        int start = route.Count == 0 ? -1 : Route.FindIndex(r => OverlayJson.Str(r, "SystemAddress", "") == OverlayJson.Str(route[0], "SystemAddress", ""));
        // The old route is kept when the new one is exactly its tail past the first entry. For
        // example, recorded A,B,C,D and new C,D give start 2, 4-2 equals 2, and every address
        // matches, so nothing changes. A start of 0 still replaces the route.
        if (start > 0 && Route.Count - start == route.Count &&
            route.Select((r, i) => OverlayJson.Str(r, "SystemAddress", "") == OverlayJson.Str(Route[start + i], "SystemAddress", "")).All(v => v)) return;
        Route = route;
    }
    /// <summary>
    /// A null commander key is looked up as "", so Current is null until a Commander or LoadGame
    /// event sets a name.
    /// </summary>
    internal OverlayCommander Current { get { OverlayCommander c; return Ledger.commanders.TryGetValue(Ledger.commander ?? "", out c) ? c : null; } }
    /// <summary>
    /// Surface is true when a position exists, the commander is online, and any of these holds: on
    /// foot, in the SRV, the flag bit that Landed also tests, or altitude below 50000.
    /// </summary>
    internal bool Surface { get { return Position != null && Online && (OnFoot || InSrv || (Flags & 2) != 0 || Position.altitude < 50000); } }
    internal bool FsdCharging { get { return (Flags2 & 0x80000) != 0 || (Flags & 0x20000) != 0; } }
    /// <summary>
    /// The name comparison ignores case but the system address must match exactly. Either mismatch
    /// makes the summary unusable.
    /// </summary>
    internal bool SummaryMatches { get { return Current != null && OverlayJson.Str(Summary, "commander", "").Equals(Current.name, StringComparison.OrdinalIgnoreCase) && OverlayJson.Str(Summary, "systemAddress", "") == Current.address; } }
    /// <summary>
    /// A matching summary counts for 45 seconds after it arrives.
    /// </summary>
    internal bool SummaryFresh { get { return SummaryMatches && DateTime.UtcNow - SummaryReceived < TimeSpan.FromSeconds(45); } }
    /// <summary>
    /// Each alert shows for 20 seconds. NoticeSequence increases even when the text repeats.
    /// </summary>
    internal void Alert(string text) { Notice = text; NoticeSequence++; NoticeUntil = DateTime.UtcNow.AddSeconds(20); }
    internal void Dismiss() { Notice = ""; NoticeUntil = DateTime.MinValue; }
    /// <summary>
    /// Counts completed keys beginning "address:id:", which is the prefix Apply uses for completed
    /// organic scans on that body.
    /// </summary>
    internal int CompletedOn(OverlayBody body) { return Current == null ? 0 : Current.completed.Keys.Count(k => k.StartsWith(body.address + ":" + body.id + ":", StringComparison.Ordinal)); }
    /// <summary>
    /// Builds one reminder from two parts and alerts only if either part is non-empty.
    /// </summary>
    internal void Departure() {
        OverlayCommander c = Current;
        if (c == null) return;
        // Only a sample partly collected, count 1 or 2, is reported. For example, count 2 gives
        // "<name> 2/3 samples unfinished. ".
        string message = c.sample != null && c.sample.count > 0 && c.sample.count < 3 ? c.sample.name + " " + c.sample.count + "/3 samples unfinished. " : "";
        // A matching summary's target rows take priority. Otherwise a body counts when it has more
        // bio signals than completed species, or it is unmapped with a map value of at least
        // 500000.
        int targets = SummaryMatches ? OverlayJson.Rows(OverlayJson.Get(Summary, "targets")).Count() : Bodies.Count(b => b.bio > CompletedOn(b) || (!b.mapped && b.mapValue >= 500000));
        if (targets > 0) message += targets + " survey targets remain.";
        if (message.Length > 0) Alert(message);
    }
    internal void SetStatus(Dictionary<string, object> s) {
        // wasCharging is read before Flags are replaced, so Departure runs only on the transition
        // from not charging to charging, not on every snapshot during a charge.
        StatusReceived = DateTime.UtcNow; bool wasCharging = FsdCharging; Status = s;
        Flags = (long)OverlayJson.Num(s, "Flags"); Flags2 = (long)OverlayJson.Num(s, "Flags2"); Focus = (int)OverlayJson.Num(s, "GuiFocus");
        if (!wasCharging && FsdCharging) Departure();
        // Destination is a STATUS field, not a journal event; current targets need this snapshot.
        OverlayCommander current = Current;
        Dictionary<string, object> dest = OverlayJson.Obj(OverlayJson.Get(s, "Destination"));
        // The destination body id is used only when its System value equals the current system
        // address. Otherwise TargetBody falls back to -1.
        TargetBody = current != null && OverlayJson.Str(dest, "System", "") == current.address ? (int)OverlayJson.Num(dest, "Body", -1) : -1;
        // A position needs a current commander, an online session, flag bit 0x200000 and both
        // coordinates. Failing any of these clears Position instead of keeping an old one.
        if (current == null || !Online || (Flags & 0x200000) == 0 ||
            OverlayJson.Get(s, "Latitude") == null || OverlayJson.Get(s, "Longitude") == null) { Position = null; return; }
        double latitude = OverlayJson.Num(s, "Latitude", 999), longitude = OverlayJson.Num(s, "Longitude", 999);
        double radius = OverlayJson.Num(s, "PlanetRadius"); string body = OverlayJson.Str(s, "BodyName", "");
        // Out-of-range coordinates, a non-positive radius or an empty body name also clear
        // Position. The 999 defaults guarantee that an unreadable coordinate fails this test.
        if (Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180 || radius <= 0 || body.Length == 0) { Position = null; return; }
        Position = new OverlayPosition { latitude = latitude, longitude = longitude, radius = radius,
            heading = OverlayJson.Num(s, "Heading"), altitude = OverlayJson.Num(s, "Altitude"),
            address = current.address, body = body, received = DateTime.UtcNow };
        current.body = body;
        // Each new status may finish a capture left pending by a recent ScanOrganic, so this runs
        // after Position is updated.
        CaptureSamplePosition();
        // The SRV marker follows the live position on every snapshot while driving. The ship
        // marker is refreshed only while in the main ship and landed.
        if (InSrv) { current.vehicleControl = "srv"; current.vehicleActive = true; current.srv = Point(current.vehicleName, "srv"); }
        else if (InMainShip) { current.vehicleControl = "ship"; if (Landed) current.ship = Point("Mothership", "ship"); }
        else if (OnFoot) current.vehicleControl = "foot"; else if (InFighter) current.vehicleControl = "fighter";
        // A trail point is added on the first fix, after a change of system or body, or after
        // moving more than 15 by SurfaceMath.Distance from the last point.
        if (Surface && (current.trail.Count == 0 || current.trail.Last().address != current.address || current.trail.Last().body != body ||
            SurfaceMath.Distance(current.trail.Last(), Position, radius) > 15)) {
            current.trail.Add(Point("", "trail"));
            // The trail is capped at 2000 points by dropping the oldest.
            if (current.trail.Count > 2000) current.trail.RemoveAt(0);
        }
    }
    /// <summary>
    /// Returns null without a position. Callers such as Pin and the vehicle updates rely on that to
    /// skip marking.
    /// </summary>
    internal SurfacePoint Point(string label, string kind) {
        return Position == null ? null : new SurfacePoint { latitude = Position.latitude, longitude = Position.longitude,
            address = Position.address, body = Position.body, label = label, kind = kind };
    }
    /// <summary>
    /// Three known type codes map to fixed names. Any other type uses the localised name unless it
    /// is blank or begins with "$", in which case it falls back to "SRV".
    /// </summary>
    internal static string VehicleName(string type, string localised) {
        switch ((type ?? "").ToLowerInvariant()) {
            case "lander01": return "Nomad";
            case "testbuggy": return "Scarab";
            case "combat_multicrew_srv_01": return "Scorpion";
        }
        return string.IsNullOrWhiteSpace(localised) || localised.StartsWith("$") ? "SRV" : localised;
    }
    /// <summary>
    /// Assumes Current is non-null. Every caller checks or has already dereferenced it. It also
    /// renames an existing SRV marker to match.
    /// </summary>
    void SetVehicle(string type, string localised) {
        OverlayCommander c = Current;
        c.vehicleType = type; c.vehicleName = VehicleName(type, localised);
        if (c.srv != null) c.srv.label = c.vehicleName;
    }
    /// <summary>
    /// Re-derives the vehicle name from a launch, SRV dock or LoadGame event without changing
    /// positions or control state.
    /// </summary>
    internal void RestoreVehicleName(Dictionary<string, object> e) {
        if (Current == null) return; string kind = OverlayJson.Str(e, "event", "");
        string type = "", name = "";
        if (kind == "LaunchVessel") { type = OverlayJson.Str(e, "VesselType", ""); name = OverlayJson.Str(e, "VesselType_Localised", ""); }
        if (kind == "LaunchSRV" || kind == "DockSRV") { type = OverlayJson.Str(e, "SRVType", ""); name = OverlayJson.Str(e, "SRVType_Localised", ""); }
        if (kind == "LoadGame" && new[] { "lander01", "testbuggy", "combat_multicrew_srv_01" }.Contains(OverlayJson.Str(e, "Ship", "").ToLowerInvariant()))
        { type = OverlayJson.Str(e, "Ship", ""); name = OverlayJson.Str(e, "Ship_Localised", ""); }
        if (type.Length > 0) {
            // For the lander01 type, a ship marker still carrying the plain label "Ship" is
            // dropped.
            if (type.Equals("lander01", StringComparison.OrdinalIgnoreCase) && Current.ship != null && Current.ship.label == "Ship") Current.ship = null;
            SetVehicle(type, name);
        }
    }
    /// <summary>
    /// A touchdown counts as deployed-vehicle only when PlayerControlled is not explicitly false
    /// and the commander is in an active SRV or on foot.
    /// </summary>
    bool DeployedLanding(Dictionary<string, object> e) {
        OverlayCommander c = Current;
        return !Equals(OverlayJson.Get(e, "PlayerControlled"), false) && c.vehicleActive && (c.vehicleControl == "srv" || c.vehicleControl == "foot");
    }
    /// <summary>
    /// Coordinates carried by the event win. Otherwise a live, fresh position on the same system
    /// and body is used. If neither is available the result is null and the marker is cleared.
    /// </summary>
    SurfacePoint LandingPoint(Dictionary<string, object> e, string label, string kind, bool live) {
        OverlayCommander c = Current; string body = OverlayJson.Str(e, "Body", c.body); string address = OverlayJson.Str(e, "SystemAddress", c.address);
        if (OverlayJson.Get(e, "Latitude") != null && OverlayJson.Get(e, "Longitude") != null) {
            double latitude = OverlayJson.Num(e, "Latitude", 999), longitude = OverlayJson.Num(e, "Longitude", 999);
            if (Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180 && body.Length > 0)
                return new SurfacePoint { latitude = latitude, longitude = longitude, address = address, body = body, label = label, kind = kind };
        }
        return live && StatusFresh && Position != null && Position.address == address && Position.body == body ? Point(label, kind) : null;
    }
    /// <summary>
    /// The "Ship" label is renamed in place to "Mothership". The result only contains markers on
    /// the body currently reported in Position.
    /// </summary>
    internal List<SurfacePoint> VehicleMarkers() {
        OverlayCommander c = Current; List<SurfacePoint> markers = new List<SurfacePoint>();
        if (c == null || Position == null) return markers;
        if (c.ship != null) { if (c.ship.label == "Ship") c.ship.label = "Mothership"; markers.Add(c.ship); }
        if (c.srv != null) { c.srv.label = c.vehicleName; markers.Add(c.srv); }
        return markers.Where(p => p.address == Position.address && p.body == Position.body).ToList();
    }
    /// <summary>
    /// A null label becomes "Waypoint" and labels are cut to 80 characters. The pin is refused
    /// without a commander, a position or an online session.
    /// </summary>
    internal bool Pin(string label, string kind = "note") {
        OverlayCommander c = Current; SurfacePoint point = Point(((label ?? "Waypoint").Substring(0, Math.Min(80, (label ?? "Waypoint").Length))), kind);
        if (c == null || point == null || !Online) return false;
        c.pins.Add(point);
        // Past 1000 pins the oldest non-pending pin is removed. If every pin is pending, nothing
        // is removed.
        if (c.pins.Count > 1000) { int old = c.pins.FindIndex(p => !p.pending); if (old >= 0) c.pins.RemoveAt(old); }
        return true;
    }

    // Biological sites, sample progress and escape guidance
    internal string SpeciesIdentity(string token) {
        // Falls back to the first catalogue key that starts with the token plus "_". When nothing
        // matches, the normalised token itself is the identity.
        string key = OverlayJson.Token(token); Dictionary<string, object> row;
        // Older variant-only journals retain their original species identity on the same body.
        if (!species.TryGetValue(key, out row)) row = species.FirstOrDefault(x => x.Key.StartsWith(key + "_", StringComparison.Ordinal)).Value;
        return row != null ? OverlayJson.Str(row, "species", key) : key;
    }
    internal List<SurfacePoint> BioMarkers() {
        OverlayCommander c = Current; OverlayPosition pos = Position;
        return c == null || pos == null ? new List<SurfacePoint>() :
            c.pins.Where(p => p.pending && p.address == pos.address && p.body == pos.body).ToList();
    }
    /// <summary>
    /// Keeps one marker per species: the pending pin nearest the current position. BioMarkers
    /// already returns empty when Position is null.
    /// </summary>
    internal List<SurfacePoint> BioBookmarks() {
        return BioMarkers().GroupBy(p => p.species).Select(group =>
            group.OrderBy(p => SurfaceMath.Distance(Position, p, Position.radius)).First()).ToList();
    }
    /// <summary>
    /// Resolution order is the pin's own finite positive minimum, then the catalogue genus for its
    /// species, then a genus-name prefix of the label, and finally 0. For example, an uncatalogued
    /// label "Bacterium foo" yields 500.
    /// </summary>
    internal double BioMinimum(SurfacePoint pin) {
        if (pin.minimum > 0 && !double.IsInfinity(pin.minimum) && !double.IsNaN(pin.minimum)) return pin.minimum;
        Dictionary<string, object> row = species.Values.FirstOrDefault(r => OverlayJson.Str(r, "species", "") == pin.species);
        string genus = row == null ? "" : OverlayJson.Str(row, "genus");
        double minimum;
        if (Minimums.TryGetValue(genus, out minimum)) return minimum;
        // Older saved and telemetry-only labels preserve their original radar threshold without backfilling hidden facts.
        foreach (KeyValuePair<string, double> threshold in Minimums)
            if (pin.species.StartsWith(threshold.Key + " ", StringComparison.OrdinalIgnoreCase)) return threshold.Value;
        return 0;
    }
    /// <summary>
    /// A pin is active only while a partial sample, count 1 or 2, of the same species identity
    /// exists on the pin's body.
    /// </summary>
    internal bool ActiveBioMarker(SurfacePoint pin) {
        OverlaySample active = Current == null ? null : Current.sample;
        return pin.pending && active != null && active.count > 0 && active.count < 3 &&
               active.address == pin.address && active.body == pin.body && SpeciesIdentity(active.species) == pin.species;
    }
    /// <summary>
    /// Bookmarks are made only from live CodexEntry events for known bodies, and only for catalogue
    /// rows with a positive reward.
    /// </summary>
    void BookmarkBio(Dictionary<string, object> e, OverlayBody body, bool live) {
        if (!live || body == null || Current == null) return;
        string name = OverlayJson.Str(e, "Name", "");
        Dictionary<string, object> row;
        if (!species.TryGetValue(OverlayJson.Token(name), out row) || OverlayJson.Num(row, "reward") <= 0)
            return; // signal-only organisms are markers rather than untaken bio scans
        OverlayCommander c = Current; string identity = SpeciesIdentity(name);
        // Skips the bookmark if any completed species on this body resolves to the same identity.
        if (c.completed.Keys.Any(k => k.StartsWith(body.address + ":" + body.id + ":", StringComparison.Ordinal) &&
                                      SpeciesIdentity(k.Substring((body.address + ":" + body.id + ":").Length)) == identity)) return; // earlier visit is complete
        // Position counts as current only when it is under three seconds old, in the same system,
        // and, if the body already has a name, on that body.
        bool currentPosition = Position != null && StatusFresh && DateTime.UtcNow - Position.received < TimeSpan.FromSeconds(3) &&
            Position.address == body.address && (body.name.Length == 0 || Position.body == body.name);
        if (body.name.Length == 0 && currentPosition) body.name = Position.body;
        if (body.name.Length == 0) return;
        bool eventPosition = OverlayJson.Get(e, "Latitude") != null && OverlayJson.Get(e, "Longitude") != null;
        // Event coordinates are preferred. Otherwise the current position is used, and without
        // either the 999 sentinel makes the range check below reject the bookmark.
        double lat = eventPosition ? OverlayJson.Num(e, "Latitude", 999) : currentPosition ? Position.latitude : 999;
        double lon = eventPosition ? OverlayJson.Num(e, "Longitude", 999) : currentPosition ? Position.longitude : 999;
        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return; // do not invent a misleading location
        SurfacePoint site = new SurfacePoint { address = body.address, body = body.name, bodyId = body.id,
            latitude = lat, longitude = lon, label = identity, kind = "bio", species = identity, pending = true };
        // Genus lookup failure leaves site.minimum at 0.
        Minimums.TryGetValue(OverlayJson.Str(row, "genus", ""), out site.minimum);
        // Duplicates are pins of the same species on the same body within 5 by
        // SurfaceMath.Distance, or with identical coordinates when no current position is
        // available to measure with.
        if (c.pins.Any(p => p.address == body.address && p.bodyId == body.id && p.species == identity &&
            (currentPosition ? SurfaceMath.Distance(p, site, Position.radius) < 5 :
             Math.Abs(p.latitude - lat) < 0.0000001 && Math.Abs(p.longitude - lon) < 0.0000001))) return;
        c.pins.Add(site);
    }
    /// <summary>
    /// Runs from both SetStatus and Apply, so the capture succeeds whichever of the status snapshot
    /// and the scan event arrives second.
    /// </summary>
    void CaptureSamplePosition() {
        OverlaySample sample = awaitingSample; OverlayCommander c = Current;
        if (sample == null) return;
        // Gives up once the two-second window expires or the awaited sample has been replaced or
        // moved outside counts 1 and 2.
        if (DateTime.UtcNow > samplePositionDeadline || c == null || c.sample != sample || sample.count < 1 || sample.count > 2) {
            Diagnostic("Sample position capture ended: " + (DateTime.UtcNow > samplePositionDeadline ? "deadline expired" : "sample changed") + "; " + SamplingDiagnostic());
            awaitingSample = null; return;
        }
        // The status packet and native targeting can arrive milliseconds apart; either current fact may settle the body.
        if (Position == null || !StatusFresh || DateTime.UtcNow - Position.received > TimeSpan.FromSeconds(3) ||
            !OnFoot || Position.address != sample.address) return;
        if (awaitingBody == null || awaitingBody.name.Length == 0 || Position.body != awaitingBody.name) return;
        sample.body = awaitingBody.name;
        while (sample.points.Count < sample.count) sample.points.Add(null);
        // An already captured point for this stage is not overwritten.
        if (sample.points[sample.count - 1] == null) sample.points[sample.count - 1] = Point(sample.name, "sample");
        Diagnostic("Captured handheld sample position " + sample.count + "; " + SamplingDiagnostic());
        awaitingSample = null;
    }
    /// <summary>
    /// The checks run in this order, and an empty string means nothing to report, including when no
    /// partial sample exists.
    /// </summary>
    internal string SamplingProblem() {
        OverlaySample sample = Current == null ? null : Current.sample;
        if (sample == null || sample.count < 1 || sample.count >= 3) return "";
        if (Position == null || !StatusFresh) return "Waiting for surface coordinates";
        if (sample.address != Position.address || sample.body != Position.body) return "Sample belongs to another body";
        if (sample.minimum <= 0) return "Sample separation distance unknown";
        int recorded = sample.points.Count(p => p != null);
        if (recorded == 0) return "Handheld sample position missing";
        // When fewer points than stages are recorded, the missing ones are listed one-based. For
        // example, count 2 with points [p, null] gives "Handheld sample 2 position missing".
        if (recorded >= sample.count) return "";
        return "Handheld sample " + string.Join(", ", Enumerable.Range(0, sample.count)
            .Where(i => i >= sample.points.Count || sample.points[i] == null).Select(i => (i + 1).ToString())) + " position missing";
    }
    /// <summary>
    /// Single-line trace of every input SamplingProblem uses, followed by its verdict.
    /// </summary>
    internal string SamplingDiagnostic() {
        OverlaySample sample = Current == null ? null : Current.sample;
        return "sample=" + (sample == null ? "none" : sample.count.ToString()) +
            " points=" + (sample == null ? 0 : sample.points.Count(p => p != null)) +
            " minimum=" + (sample == null ? 0 : sample.minimum).ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " position=" + (Position != null) + " fresh=" + StatusFresh + " onFoot=" + OnFoot +
            " sameAddress=" + (sample != null && Position != null && sample.address == Position.address) +
            " sameBody=" + (sample != null && Position != null && sample.body == Position.body) +
            " flags=" + Flags + " flags2=" + Flags2 + " reason=" + SamplingProblem();
    }
    /// <summary>
    /// A missing handheld point is softened when some pending bio marker has a known minimum that
    /// can be drawn instead.
    /// </summary>
    internal string RadarSampleNotice(double range) {
        string reason = SamplingProblem();
        if (reason == "Handheld sample position missing" && BioMarkers().Any(p => BioMinimum(p) > 0))
            return "Reference ring; handheld point missing";
        if (reason.Length > 0) return reason;
        OverlaySample sample = Current == null ? null : Current.sample;
        if (sample == null || sample.count < 1 || sample.count >= 3 || Position == null) return "";
        var points = sample.points.Where(p => p != null).ToList();
        // No notice is needed when any recorded point's minimum-distance ring lies within range of
        // the current distance.
        if (points.Any(p => Math.Abs(SurfaceMath.Distance(Position, p, Position.radius) - sample.minimum) <= range)) return "";
        // When no recorded point is closer than the minimum, the rings are beyond radar range.
        // Otherwise the player is inside a zone and a wider range is suggested.
        if (!points.Any(p => SurfaceMath.Distance(Position, p, Position.radius) < sample.minimum)) return "Sample circles outside radar range";
        return "Inside sample zone - increase radar range";
    }
    /// <summary>
    /// Returns null unless a partial sample has every point recorded and a position under three
    /// seconds old.
    /// </summary>
    internal EscapeResult Guidance() {
        OverlayCommander c = Current; OverlaySample sample = c == null ? null : c.sample;
        if (sample == null || sample.count < 1 || sample.count > 2 || sample.points.Count < sample.count ||
            sample.points.Any(p => p == null) || Position == null || DateTime.UtcNow - Position.received > TimeSpan.FromSeconds(3))
            return null;
        return SurfaceMath.Escape(Position, sample.points, sample.minimum);
    }

    // Commander-specific journal updates
    internal void Apply(Dictionary<string, object> e, bool live) {
        string kind = OverlayJson.Str(e, "event", "");
        if (kind == "Fileheader") {
            Odyssey = OverlayJson.Bool(e, "Odyssey");
            // Only the first part of a log, with a missing part counting as 1, marks the session
            // offline.
            if (OverlayJson.Num(e, "part", 1) <= 1) { Online = false; Position = null; }
        }
        if (kind == "Commander" || kind == "LoadGame") {
            string name = OverlayJson.Str(e, "Name", OverlayJson.Str(e, "Commander", ""));
            if (name.Length == 0) return;
            string key = name.ToLowerInvariant();
            // Switching commander drops position, summary, status and next-jump target so the new
            // commander never sees the previous one's live data.
            if (Ledger.commander != key) { Position = null; Summary = new Dictionary<string, object>(); ClearStatus();
                NextSystem = ""; NextStar = ""; NextAddress = ""; }
            Ledger.commander = key;
            if (!Ledger.commanders.ContainsKey(key)) Ledger.commanders[key] = new OverlayCommander { name = name };
            Online = true;
        }
        // All events below need a current commander. Events arriving before any commander is known
        // are ignored past this point.
        OverlayCommander c = Current; if (c == null) return;
        if (kind == "LoadGame") {
            string type = OverlayJson.Str(e, "Ship", "");
            // A LoadGame inside one of the three SRV types starts the session in an active SRV.
            // Any other ship type means ship control.
            if (new[] { "lander01", "testbuggy", "combat_multicrew_srv_01" }.Contains(type.ToLowerInvariant()))
            { SetVehicle(type, OverlayJson.Str(e, "Ship_Localised", "")); c.vehicleActive = true; c.vehicleControl = "srv"; }
            else if (type.Length > 0) c.vehicleControl = "ship";
        }
        if (kind == "LaunchSRV" || kind == "LaunchVessel") {
            // Launches explicitly flagged as not player-controlled leave vehicle state untouched.
            if (!Equals(OverlayJson.Get(e, "PlayerControlled"), false)) {
                SetVehicle(OverlayJson.Str(e, kind == "LaunchVessel" ? "VesselType" : "SRVType", ""),
                    OverlayJson.Str(e, kind == "LaunchVessel" ? "VesselType_Localised" : "SRVType_Localised", ""));
                // The ship is marked before control switches away. The "last seen" label is used
                // when the ship was not landed at launch.
                if (live && StatusFresh && Position != null && c.ship == null && c.vehicleControl == "ship" && InMainShip)
                    c.ship = Point(Landed ? "Mothership" : "Mothership (last seen)", "ship");
                c.vehicleActive = true; c.vehicleControl = "srv";
                if (live && StatusFresh && Position != null) c.srv = Point(c.vehicleName, "srv");
            }
        }
        if (kind == "Embark" || kind == "Disembark") {
            // Disembarking places the marker of the vehicle just left, skipping taxi and multicrew
            // exits.
            if (kind == "Disembark" && live && StatusFresh && Position != null) {
                if (OverlayJson.Bool(e, "SRV")) c.srv = Point(c.vehicleName, "srv");
                else if (!OverlayJson.Bool(e, "Taxi") && !OverlayJson.Bool(e, "Multicrew"))
                    c.ship = Point("Mothership", "ship");
            }
            if (OverlayJson.Bool(e, "SRV")) c.vehicleActive = true;
            // Disembark always means on foot. Embark means SRV when flagged, otherwise ship.
            c.vehicleControl = kind == "Disembark" ? "foot" : OverlayJson.Bool(e, "SRV") ? "srv" : "ship";
        }
        if (kind == "DockSRV" || kind == "SRVDestroyed") {
            string type = OverlayJson.Str(e, "SRVType", "");
            if (type.Length > 0) SetVehicle(type, OverlayJson.Str(e, "SRVType_Localised", ""));
            c.srv = null; c.vehicleActive = false;
            if (kind == "DockSRV") c.vehicleControl = "ship";
        }
        if (kind == "Shutdown") { Online = false; ClearStatus(); return; }
        if (kind == "Location" || kind == "FSDJump" || kind == "CarrierJump") {
            string address = OverlayJson.Str(e, "SystemAddress", "");
            // A new system address clears location-bound markers and the selection. Only jumps,
            // not a Location event, also deactivate the vehicle.
            if (address != c.address) { Position = null; TargetBody = -1; c.selected = ""; c.ship = null; c.srv = null;
                if (kind != "Location") c.vehicleActive = false; }
            c.system = OverlayJson.Str(e, "StarSystem", ""); c.address = address; Online = true;
            if (kind == "FSDJump") { NextSystem = ""; NextAddress = ""; c.vehicleControl = "ship"; }
            if (kind == "Location" && OverlayJson.Bool(e, "InSRV")) { c.vehicleControl = "srv"; c.vehicleActive = true; }
        }
        if (kind == "Loadout" && OverlayJson.Num(e, "MaxJumpRange") > 0) c.maxJump = OverlayJson.Num(e, "MaxJumpRange");
        if (kind == "FSDTarget") { NextSystem = OverlayJson.Str(e, "Name", ""); NextStar = OverlayJson.Str(e, "StarClass", ""); NextAddress = OverlayJson.Str(e, "SystemAddress", ""); }
        // Clears the live route list in place, whichever list Route currently returns.
        if (kind == "NavRouteClear") { Route.Clear(); NextSystem = ""; NextAddress = ""; }
        if (kind == "Embark" || kind == "StartJump") { if (live) Departure(); }
        if (kind == "Died") { c.sample = null; if (live) Alert("Outstanding sample set cleared after death."); }
        if ((kind == "Touchdown" || kind == "Liftoff") && !OverlayJson.Bool(e, "Taxi") && !OverlayJson.Bool(e, "Multicrew")) {
            // Touchdown sets the SRV or ship marker, while Liftoff clears the ship marker only
            // when no deployed vehicle is in use.
            if (DeployedLanding(e)) { if (kind == "Touchdown") c.srv = LandingPoint(e, c.vehicleName, "srv", live); }
            else if (kind == "Touchdown") c.ship = LandingPoint(e, "Mothership", "ship", live);
            else c.ship = null;
        }
        if (kind == "Materials") { c.raw.Clear();
            foreach (Dictionary<string, object> m in OverlayJson.Rows(OverlayJson.Get(e, "Raw")))
                c.raw[OverlayJson.Str(m, "Name", "").ToLowerInvariant()] = (int)OverlayJson.Num(m, "Count"); c.rawKnown = true; }
        if (kind == "MaterialCollected" || kind == "MaterialDiscarded") { string m = OverlayJson.Str(e, "Name", "").ToLowerInvariant();
            if (OverlayJson.Str(e, "Category", "").Equals("Raw", StringComparison.OrdinalIgnoreCase) || c.raw.ContainsKey(m)) {
                // Raw counts move by the event's count and are clamped at 0.
                int old; c.raw.TryGetValue(m, out old); c.raw[m] = Math.Max(0, old + (kind == "MaterialCollected" ? 1 : -1) * (int)OverlayJson.Num(e, "Count")); } }
        // These events change materials without a full inventory, so Supply reports -1 until the
        // next Materials event.
        if (kind == "EngineerCraft" || kind == "EngineerContribution" || kind == "MaterialTrade") c.rawKnown = false; // stale until Materials arrives
        // Subtracts the counts listed in the event's Materials field, clamped at 0, for names
        // already in the raw inventory.
        if (kind == "Synthesis") { foreach (KeyValuePair<string, object> kv in OverlayJson.Obj(OverlayJson.Get(e, "Materials"))) { string m = kv.Key.ToLowerInvariant(); if (c.raw.ContainsKey(m)) c.raw[m] = Math.Max(0, c.raw[m] - Convert.ToInt32(kv.Value)); } }
        // Subtracts again from Materials read as a list of Name and Count rows, also clamped at 0
        // and limited to names already held.
        if (kind == "Synthesis") { foreach (Dictionary<string, object> m in OverlayJson.Rows(OverlayJson.Get(e, "Materials"))) { string name = OverlayJson.Str(m, "Name", "").ToLowerInvariant();
                if (c.raw.ContainsKey(name)) c.raw[name] = Math.Max(0, c.raw[name] - (int)OverlayJson.Num(m, "Count")); } }

        string addr = OverlayJson.Str(e, "SystemAddress", c.address);
        // ScanOrganic carries its body id under "Body". The other events use "BodyID".
        int id = (int)OverlayJson.Num(e, kind == "ScanOrganic" ? "Body" : "BodyID", -1);
        string bodyKey = addr + ":" + id;
        if (id >= 0 && new[] { "Scan", "SAAScanComplete", "SAASignalsFound", "FSSBodySignals", "ScanOrganic", "CodexEntry" }.Contains(kind)) {
            // A body record is created on first mention, and order records how many bodies existed
            // when it was created.
            OverlayBody b; if (!c.bodies.TryGetValue(bodyKey, out b)) c.bodies[bodyKey] = b = new OverlayBody { id = id, address = addr, order = c.bodies.Count };
            if (OverlayJson.Get(e, "BodyName") != null) b.name = OverlayJson.Str(e, "BodyName", "");
        }
        // The earlier estimate is saved so that only the gain from a first live scan is added to
        // collectedExploration.
        if (kind == "Scan" && c.bodies.ContainsKey(bodyKey)) { OverlayBody b = c.bodies[bodyKey]; double old = b.mapped ? b.mapValue : b.scanValue; bool firstScan = !b.scanned;
            b.type = OverlayJson.Str(e, "PlanetClass", OverlayJson.Str(e, "StarType", "")); b.scanned = true;
            b.landable = OverlayJson.Bool(e, "Landable"); b.distance = OverlayJson.Num(e, "DistanceFromArrivalLS", -1);
            // A missing gravity defaults to -9.80665, which divides to -1.
            b.gravity = OverlayJson.Num(e, "SurfaceGravity", -9.80665)/9.80665; b.scanValue = PlanetEstimate(e, false, false, Odyssey);
            // The map estimate uses whatever efficiency flag the body already holds at scan time.
            b.mapValue = PlanetEstimate(e, true, b.efficient, Odyssey);
            foreach (Dictionary<string, object> material in OverlayJson.Rows(OverlayJson.Get(e, "Materials")))
                b.materials[OverlayJson.Str(material, "Name", "")] = OverlayJson.Num(material, "Percent");
            if (live && firstScan) c.collectedExploration += Math.Max(0, (b.mapped ? b.mapValue : b.scanValue) - old);
        }
        if (kind == "SAAScanComplete" && c.bodies.ContainsKey(bodyKey)) { OverlayBody b = c.bodies[bodyKey];
            // Efficient mapping needs both fields and probes used no greater than the target.
            // Otherwise the map value is divided by 1.25, the factor PlanetEstimate applies for
            // efficiency, and floored.
            if (!b.mapped) { b.efficient = OverlayJson.Get(e, "ProbesUsed") != null && OverlayJson.Get(e, "EfficiencyTarget") != null &&
                OverlayJson.Num(e, "ProbesUsed") <= OverlayJson.Num(e, "EfficiencyTarget"); if (!b.efficient) b.mapValue = Math.Floor(b.mapValue / 1.25); }
            // Runs only before mapped is set, so repeated events neither divide again nor count
            // the gain twice.
            if (live && !b.mapped) c.collectedExploration += Math.Max(0, b.mapValue - b.scanValue);
            b.mapped = true; }
        if ((kind == "SAASignalsFound" || kind == "FSSBodySignals") && c.bodies.ContainsKey(bodyKey)) { OverlayBody b = c.bodies[bodyKey];
            // Signal types are matched by substring, and each count overwrites the body's stored
            // count.
            foreach (Dictionary<string, object> signal in OverlayJson.Rows(OverlayJson.Get(e, "Signals"))) { string t = OverlayJson.Str(signal, "Type", ""); if (t.Contains("Biological")) b.bio = (int)OverlayJson.Num(signal, "Count"); if (t.Contains("Geological")) b.geo = (int)OverlayJson.Num(signal, "Count"); } }
        if (kind == "CodexEntry") BookmarkBio(e, c.bodies.ContainsKey(bodyKey) ? c.bodies[bodyKey] : null, live);
        if (kind == "ScanOrganic" && c.bodies.ContainsKey(bodyKey)) { OverlayBody b = c.bodies[bodyKey];
            if (b.name.Length == 0 && live && Position != null && Position.address == addr) b.name = Position.body;
            string speciesToken = OverlayJson.Str(e, "Species", ""), stage = OverlayJson.Str(e, "ScanType", ""), completedKey = bodyKey + ":" + speciesToken,
                genus; Dictionary<string, object> row;
            // The catalogue row comes from the variant token, then from the first key extending
            // the species token. Without a row, genus, name and reward fall back to the event's
            // own fields or 0.
            species.TryGetValue(OverlayJson.Token(OverlayJson.Str(e, "Variant", "")), out row);
            if (row == null) row = species.FirstOrDefault(x => x.Key.StartsWith(OverlayJson.Token(speciesToken) + "_")).Value;
            row = row ?? new Dictionary<string, object>();
            genus = OverlayJson.Str(row, "genus", OverlayJson.Str(e, "Genus_Localised"));
            string speciesName = OverlayJson.Str(row, "species", OverlayJson.Str(e, "Species_Localised", speciesToken));
            double minimum; Minimums.TryGetValue(genus, out minimum);
            bool sameSample = c.sample != null && c.sample.address == addr && c.sample.body == b.name && c.sample.species == speciesToken;
            // A "Log" stage always starts a new sample. Later stages start one only when body,
            // address or species differ from the sample in progress.
            if (stage == "Log" || !sameSample) c.sample = new OverlaySample { address = addr, body = b.name, species = speciesToken,
                name = speciesName, genus = genus, minimum = minimum, reward = OverlayJson.Num(row, "reward") }; // new scan type starts again
            // Stage maps to a count: "Analyse" gives 3, "Sample" gives 2, anything else gives 1.
            OverlaySample sample = c.sample; sample.count = stage == "Analyse" ? 3 : stage == "Sample" ? 2 : 1;
            DateTime created; string age = DateTime.TryParse(OverlayJson.Str(e, "timestamp", ""), out created) ?
                Math.Round((DateTime.UtcNow - created.ToUniversalTime()).TotalSeconds, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : "unknown";
            Diagnostic("ScanOrganic stage=" + stage + " live=" + live + " ageSeconds=" + age + " genus=" + genus + " species=" + speciesToken + "; " + SamplingDiagnostic());
            // Only live partial stages open the two-second capture window. The immediate call
            // succeeds when a fresh on-foot status has already arrived.
            if (live && sample.count <= 2) { awaitingSample = sample; awaitingBody = b; samplePositionDeadline = DateTime.UtcNow.AddSeconds(2); CaptureSamplePosition(); }
            else awaitingSample = null;
            // Completing a species resolves every matching pending pin on this body and stops
            // tracking it.
            if (stage == "Analyse") foreach (SurfacePoint p in c.pins.Where(p => p.address == addr && p.bodyId == id && p.species == SpeciesIdentity(speciesToken)))
            { p.pending = false; if (c.trackedPin == p.id) c.trackedPin = ""; }
            // The completed key is "address:id:species", which CompletedOn counts. Reward, tally
            // and the completion pin are added only live and only the first time.
            if (stage == "Analyse" && !c.completed.ContainsKey(completedKey)) { c.completed[completedKey] = true; if (live) {
                c.collectedBio += sample.reward; c.samplesCompleted++; Alert(speciesName + " complete. Three samples collected."); Pin(speciesName, "bio"); } }
        }
    }
    /// <summary>
    /// Returns 0 unless PlanetClass and MassEM are present. For example, an unlisted class with
    /// MassEM 1 gives 300 × 1.56591828, about 469.8, which the floor raises to 500. Unmapped it
    /// stays 500, or floor(500 × 2.6) = 1300 when WasDiscovered is false.
    /// </summary>
    internal static double PlanetEstimate(Dictionary<string, object> e, bool mapped, bool efficient, bool odyssey) {
        if (OverlayJson.Get(e, "PlanetClass") == null || OverlayJson.Get(e, "MassEM") == null) return 0;
        bool terraformable = new[] { "Terraformable", "Terraformed" }.Contains(OverlayJson.Str(e, "TerraformState", ""));
        bool firstDiscovery = Equals(OverlayJson.Get(e, "WasDiscovered"), false), firstMapping = Equals(OverlayJson.Get(e, "WasMapped"), false);
        double baseValue = 300 + (terraformable ? 93328 : 0);
        switch (OverlayJson.Str(e, "PlanetClass", "")) {
            case "Metal rich body": baseValue = 21790 + (terraformable ? 65631 : 0); break;
            case "Ammonia world": baseValue = 96932; break;
            case "Sudarsky class I gas giant": baseValue = 1656; break;
            case "Sudarsky class II gas giant":
            case "High metal content body": baseValue = 9654 + (terraformable ? 100677 : 0); break;
            case "Water world": baseValue = 64831 + (terraformable ? 116295 : 0); break;
            case "Earthlike body": baseValue = 181126; break;
        }
        double value = Math.Max(baseValue * (1 + Math.Pow(Math.Max(0, OverlayJson.Num(e, "MassEM")), .2) * 0.56591828), 500);
        if (mapped) {
            // For example, 500 mapped without first mapping gives about 1666.67. With odyssey, 0.3
            // of it is about 500, so 555 is added instead, giving 2221 after flooring.
            value *= firstMapping ? (firstDiscovery ? 3.699622554 : 8.0956) : 3.3333333;
            if (odyssey) value += Math.Max(value * 0.3, 555);
            if (efficient) value *= 1.25;
        }
        return Math.Floor(value * (firstDiscovery ? 2.6 : 1));
    }
    /// <summary>
    /// Returns -1 with no commander or an unknown inventory. Otherwise it returns the lowest count
    /// among the given names, with an absent name counting as 0.
    /// </summary>
    internal int Supply(params string[] elements) {
        OverlayCommander c = Current; if (c == null || !c.rawKnown) return -1;
        return elements.Min(n => c.raw.ContainsKey(n) ? c.raw[n] : 0);
    }
    internal string Supplies() {
        // Repairs take two iron per nickel. For example, iron 7 and nickel 5 give min(3, 5) = 3
        // repairs.
        int fuel = Supply("sulphur", "phosphorus"), repairs = Supply("iron", "nickel") < 0 || Current == null || !Current.rawKnown ? -1 :
            Math.Min(Supply("iron") / 2, Supply("nickel"));
        return fuel >= 0 ? "SRV basic refuels: " + fuel + "   repairs: " + repairs : "Materials: awaiting inventory journal";
    }
    /// <summary>
    /// Minimum sample separation by genus, compared case-insensitively. It supplies sample.minimum,
    /// site.minimum and the BioMinimum fallbacks.
    /// </summary>
    internal static readonly Dictionary<string, double> Minimums = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) {
        {"Aleoida",150},{"Bacterium",500},{"Cactoida",300},{"Clypeus",150},{"Concha",150},
        {"Electricae",1000},{"Fonticulua",500},{"Frutexa",150},{"Fumerola",100},{"Fungoida",300},
        {"Osseus",800},{"Recepta",150},{"Stratum",500},{"Tubus",800},{"Tussock",200}
    };
}
