/*
 * Defines plain data holders for surface points, samples, bodies and per-commander state, plus
 * spherical geometry in degrees on a body of given radius. Escape combines Distance, Bearing and
 * Move to find the shortest straight move that leaves every given point at least a minimum
 * distance away. It confirms each candidate with Move and Distance before accepting it.
 */
using System.Collections.Generic;
using System.Linq;

internal class SurfacePoint
{
    public double latitude, longitude, minimum;
    public bool pending;
    public string species = "", address = "", body = "", label = "", kind = "note", id = System.Guid.NewGuid().ToString("N");
    public int bodyId = -1;
}
internal class OverlayPosition : SurfacePoint { public double radius, heading, altitude; public System.DateTime received; }
internal class OverlaySample
{
    public double reward, minimum;
    public int count;
    public string address = "", body = "", species = "", name = "", genus = "";
    public List<SurfacePoint> points = new List<SurfacePoint>();
}
internal class OverlayBody
{
    public int id, bio, geo, order;
    public bool mapped, scanned, landable, efficient = true;
    public string address = "", name = "", type = "";
    public double distance = -1, gravity = -1, scanValue, mapValue;
    public Dictionary<string, double> materials = new Dictionary<string, double>();
}
internal class OverlayCommander
{
    public string name = "", system = "", address = "", body = "", selected = "", trackedPin = "";
    public bool rawKnown;
    public double maxJump, collectedBio, collectedExploration;
    public double travelSeconds, surfaceSeconds, scanSeconds;
    public int samplesCompleted;
    public OverlaySample sample;
    public SurfacePoint ship, srv;
    public bool vehicleActive;
    public Dictionary<string, OverlayBody> bodies = new Dictionary<string, OverlayBody>();
    public Dictionary<string, bool> completed = new Dictionary<string, bool>();
    public Dictionary<string, int> raw = new Dictionary<string, int>();
    public List<Dictionary<string, object>> journey = new List<Dictionary<string, object>>();
    public string vehicleType = "", vehicleName = "SRV", vehicleControl = "ship";
    public List<SurfacePoint> pins = new List<SurfacePoint>(), trail = new List<SurfacePoint>();
}
internal class OverlayLedger
{
    public bool online, odyssey;
    public long offset;
    public int version = 1;
    public string filename = "", commander = "";
    public Dictionary<string, OverlayCommander> commanders = new Dictionary<string, OverlayCommander>();
}
internal class EscapeResult
{
    public double metres, bearing;
    public bool clear;
}

internal static class SurfaceMath
{
    private const double Rad = System.Math.PI / 180;
    internal static double Distance(SurfacePoint a, SurfacePoint b, double radius)
    {
        double dLat = (b.latitude - a.latitude) * Rad, dLon = (b.longitude - a.longitude) * Rad;
        double value = System.Math.Pow(System.Math.Sin(dLat / 2), 2) +
            System.Math.Cos(a.latitude * Rad) * System.Math.Cos(b.latitude * Rad) *
            System.Math.Pow(System.Math.Sin(dLon / 2), 2);
        // This is haversine distance in the unit of radius. Clamping the term to [0, 1] keeps Asin
        // defined when rounding pushes it slightly out of range.
        return 2 * radius * System.Math.Asin(System.Math.Sqrt(System.Math.Min(1, System.Math.Max(0, value))));
    }
    internal static double Bearing(SurfacePoint a, SurfacePoint b)
    {
        double dLon = (b.longitude - a.longitude) * Rad;
        double y = System.Math.Sin(dLon) * System.Math.Cos(b.latitude * Rad);
        double x = System.Math.Cos(a.latitude * Rad) * System.Math.Sin(b.latitude * Rad) -
            System.Math.Sin(a.latitude * Rad) * System.Math.Cos(b.latitude * Rad) * System.Math.Cos(dLon);
        // Gives the initial bearing clockwise from north. Adding 360 before the modulo maps the
        // (-180, 180] result of Atan2 onto [0, 360).
        return (System.Math.Atan2(y, x) / Rad + 360) % 360;
    }
    internal static SurfacePoint Move(SurfacePoint a, double metres, double bearing, double radius)
    {
        double lat = a.latitude * Rad, lon = a.longitude * Rad, angular = metres / radius, b = bearing * Rad;
        double destinationLat = System.Math.Asin(System.Math.Sin(lat) * System.Math.Cos(angular) +
            System.Math.Cos(lat) * System.Math.Sin(angular) * System.Math.Cos(b));
        double destinationLon = lon + System.Math.Atan2(
            System.Math.Sin(b) * System.Math.Sin(angular) * System.Math.Cos(lat),
            System.Math.Cos(angular) - System.Math.Sin(lat) * System.Math.Sin(destinationLat));
        // Longitude is wrapped into [-180, 180): 190 gives (190 + 540) % 360 - 180 = -170. Only
        // address and body are copied, and the result gets a fresh id.
        return new SurfacePoint {
            latitude = destinationLat / Rad,
            longitude = (destinationLon / Rad + 540) % 360 - 180,
            address = a.address, body = a.body
        };
    }
    /// <summary>
    /// Returns null for missing or invalid input, and clear when every point is already far enough
    /// away. Otherwise it returns the shortest checked move found and its bearing.
    /// </summary>
    internal static EscapeResult Escape(OverlayPosition here, List<SurfacePoint> points, double minimum)
    {
        if (here == null || here.radius <= 0 || minimum <= 0 || points == null || points.Count == 0) return null;
        // Existing surface distances belong to the body that defines the
        // sphere. Refuse the corresponding safety answer during a transition.
        if (points.Any(p => p.address != here.address || p.body != here.body)) return null;
        if (points.All(p => Distance(here, p, here.radius) >= minimum))
            return new EscapeResult { clear = true };
        double best = double.PositiveInfinity, bestBearing = 0;
        // Headings are sampled every 2 degrees, so the bearing returned is always a multiple of 2.
        for (int candidate = 0; candidate < 360; candidate += 2)
        {
            double required = 0;
            foreach (SurfacePoint p in points)
            {
                double distance = Distance(here, p, here.radius);
                double theta = (Bearing(here, p) - candidate) * System.Math.PI / 180;
                // Each point's offset is split into components along and across the heading,
                // treating the area as flat. The move clears the point at the far edge of its
                // minimum circle, along + sqrt(minimum² − across²). Example: with minimum 50, a
                // point 30 m ahead needs 80 m, and one 30 m behind needs 20 m.
                double along = distance * System.Math.Cos(theta), across = distance * System.Math.Sin(theta);
                double squared = minimum * minimum - across * across;
                // A point whose circle the heading line never enters does not limit this heading.
                if (squared >= 0) required = System.Math.Max(required, along + System.Math.Sqrt(squared));
            }
            // A 2 m margin is added, and headings that cannot beat the current best are skipped.
            // On a tie the earlier heading is kept.
            if (required < 0 || required + 2 >= best) continue;
            required += 2;
            SurfacePoint dest = Move(here, required, candidate, here.radius);
            // The flat estimate is rechecked with spherical distances from the actual destination,
            // and the heading is kept only if that destination clears every point.
            if (points.All(p => Distance(dest, p, here.radius) >= minimum))
            {
                best = required;
                bestBearing = candidate;
            }
        }
        // Metres are rounded up. Null means that no sampled heading passed the check.
        return double.IsInfinity(best) ? null : new EscapeResult { metres = System.Math.Ceiling(best), bearing = bestBearing };
    }
}
