/*
 * Draws and positions a borderless, always-on-top overlay window whose layout depends on its kind
 * string: "route", "radar", "targets" or "sample". Each panel reads live state from the owning
 * ExplorerOverlays (model, preferences, target list, jump and arrival info) and paints it in
 * Render. Render clips to the polygon from PanelPath, and SyncShape applies the same polygon as
 * the window Region. ContentHeight builds its height from the same line lists and wrapping rules
 * the draw methods paint, so Place and the mouse handlers size the window to fit its text. In edit
 * mode the window accepts mouse input for moving and width resizing, and it stores the result
 * through the owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Kind drives almost every branch below: default size, corner cut, outline, content height and
/// which Draw method runs. The sample kind also gets the visor shape when an owner is present.
/// </summary>
internal sealed class OverlayPanel : Form
{
    /// <summary>
    /// Shared palette: Cyan for headings and current markers, Amber for accents, warnings and
    /// bearings, Ink for the panel fill, Muted for secondary text.
    /// </summary>
    private static readonly Color Cyan = Color.FromArgb(100, 224, 237);
    private static readonly Color Amber = Color.FromArgb(255, 148, 42);
    private static readonly Color Ink = Color.FromArgb(10, 20, 28);
    private static readonly Color Muted = Color.FromArgb(151, 180, 194);
    internal readonly string Kind;
    private readonly ExplorerOverlays owner;
    /// <summary>
    /// While true, the window takes mouse input for dragging and resizing. CreateParams also leaves
    /// out the click-through style bit while editing.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Set on each mouse-down in edit mode. It decides whether the following left-button moves
    /// resize the width or move the whole window.
    /// </summary>
    private bool resizeDrag;
    /// <summary>
    /// The shaped flag and the size fields record the size the current Region was built for, so
    /// SyncShape rebuilds the Region only after a size change.
    /// </summary>
    private bool shaped;
    private int shapeWidth;
    private int shapeHeight;
    /// <summary>
    /// Client-coordinate point of the last mouse-down. It is used as the anchor, so the window
    /// follows the mouse by the distance it has moved from that point.
    /// </summary>
    private Point drag;

    /// <summary>
    /// One entry in the sample panel's biology list. Complete entries are drawn struck through in
    /// light green, and possible entries are drawn muted with a suffix.
    /// </summary>
    internal class IdleBioLabel
    {
        internal string name;
        internal bool complete;
        internal bool possible;
        /// <summary>
        /// The suffix belongs to the measured text, so " (possible)" counts toward row width when
        /// IdleBioRows packs labels.
        /// </summary>
        internal string Text { get { return name + (possible ? " (possible)" : ""); } }
    }

    internal OverlayPanel(string kind, ExplorerOverlays manager)
    {
        Kind = kind; owner = manager;
        Text = "Field Atlas · " + kind; FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; TopMost = true; BackColor = Ink; ForeColor = Color.White;
        DoubleBuffered = true; AutoScaleMode = AutoScaleMode.None;
        // Radar panels may shrink to 200 px wide, the others only to 260 px. Place later replaces
        // these starting sizes from stored or default placements.
        MinimumSize = new Size(kind == "radar" ? 200 : 260, 50);
        Font = new Font("Segoe UI", 10f); StartPosition = FormStartPosition.Manual;
        Size = kind == "radar" ? new Size(350, 390) : kind == "targets" ? new Size(340, 380) : new Size(460, 140);
        // A press counts as a resize when it falls within 18 px of GripX horizontally and inside
        // the bottom 24 px. For example, a 460 px visor panel has GripX 409, so a press at x 400,
        // 10 px above the bottom edge, starts a resize.
        MouseDown += delegate(object s, MouseEventArgs e) { if (editing) { drag = e.Location; resizeDrag = Math.Abs(e.X - GripX) < 18 && e.Y > Height - 24; } };
        // Resizing inverts the GripX formula so the grip stays under the cursor. For a visor, X
        // 400 gives Width (400+5)/0.9 = 450; otherwise Width is X + CornerCut + 4. Height is
        // always recomputed from content, so only the width is user-controlled. Moving shifts
        // Location by the offset from the drag anchor, because client coordinates travel with the
        // window.
        MouseMove += delegate(object s, MouseEventArgs e) { if (editing && e.Button == MouseButtons.Left) { if (resizeDrag) { Width = Math.Max(MinimumSize.Width, Visor ? (int)((e.X + 5) / 0.9) : e.X + CornerCut + 4); Height = ContentHeight; } else Location = new Point(Left + e.X - drag.X, Top + e.Y - drag.Y); } };
        // On release the height snaps back to the content height, and the owner is asked to
        // remember the new placement.
        MouseUp += delegate { if (editing) { Height = ContentHeight; owner.Remember(this); } };
    }
    /// <summary>
    /// Only sample panels with an owner use the visor outline; a panel built without a manager
    /// keeps the octagon.
    /// </summary>
    internal bool Visor { get { return Kind == "sample" && owner != null; } }
    private int CornerCut { get { return Kind == "radar" ? 22 : Kind == "targets" ? 16 : 12; } }
    /// <summary>
    /// The visor's bottom edge ends at 90% of the width, so the grip sits just inside that corner.
    /// Other shapes put it inside the chamfer.
    /// </summary>
    private int GripX { get { return Visor ? (int)(Width * 0.9) - 5 : Width - CornerCut - 4; } }
    /// <summary>
    /// The visor's slanted sides take up the outer 10% at the bottom, hence the width-based inset.
    /// For example, a width of 380 gives 38 + 8 = 46 px.
    /// </summary>
    private int TextInset { get { return Visor ? (int)(Width * 0.1) + 8 : Kind == "radar" ? 26 : 18; } }
    /// <summary>
    /// Ten-point visor outline. The top edge has a 6 px notch between 43% and 57% of the width, and
    /// the sides slope from 25% of the height down to 10% and 90% of the width at the bottom.
    /// Width-1 and Height-1 keep the border inside the last pixel. The caller disposes the path.
    /// </summary>
    internal GraphicsPath VisorPath()
    {
        float w = Width - 1, h = Height - 1;
        GraphicsPath p = new GraphicsPath();
        p.AddPolygon(new[] { new PointF(w*.04f,0), new PointF(w*.43f,0), new PointF(w*.46f,6), new PointF(w*.54f,6), new PointF(w*.57f,0), new PointF(w*.96f,0), new PointF(w,h*.25f), new PointF(w*.9f,h), new PointF(w*.1f,h), new PointF(0,h*.25f) });
        return p;
    }
    /// <summary>
    /// Route panels get a long hexagon pointed at mid-height with a 3 px top notch. Targets get an
    /// octagon whose sides step in 4 px below a tab (38 px, or half the height when shorter). Other
    /// kinds get a plain octagon chamfered by CornerCut. The caller disposes the path.
    /// </summary>
    internal GraphicsPath PanelPath()
    {
        if (Visor) return VisorPath();
        float w = Width - 1, h = Height - 1, c = CornerCut;
        GraphicsPath p = new GraphicsPath();
        if (Kind == "route") p.AddPolygon(new[] { new PointF(c,0), new PointF(w*.47f,0), new PointF(w*.47f+4,3), new PointF(w*.53f-4,3), new PointF(w*.53f,0), new PointF(w-c,0), new PointF(w,h/2), new PointF(w-c,h), new PointF(c,h), new PointF(0,h/2) });
        else if (Kind == "targets") { float tab = Math.Min(38f, h/2); p.AddPolygon(new[] { new PointF(c,0), new PointF(w-c,0), new PointF(w,c), new PointF(w,tab), new PointF(w-4,tab+4), new PointF(w-4,h-c), new PointF(w-c,h), new PointF(c,h), new PointF(0,h-c), new PointF(0,tab+4), new PointF(4,tab), new PointF(4,c) }); }
        else p.AddPolygon(new[] { new PointF(c,0), new PointF(w-c,0), new PointF(w,c), new PointF(w,h-c), new PointF(w-c,h), new PointF(c,h), new PointF(0,h-c), new PointF(0,c) });
        return p;
    }
    internal void SyncShape()
    {
        if (shaped && shapeWidth == Width && shapeHeight == Height) return;
        // The previous Region is held and disposed only after the new one has been assigned. The
        // path is disposed as soon as the Region has been built from it.
        Region old = Region;
        using (GraphicsPath p = PanelPath()) Region = new Region(p);
        if (old != null) old.Dispose();
        shaped = true; shapeWidth = Width; shapeHeight = Height;
    }
    /// <summary>
    /// Re-shapes after every size change, but only when an owner exists.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); if (owner != null) SyncShape(); }
    /// <summary>
    /// Lets the overlay appear without taking focus away from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    /// <summary>
    /// Adds extended window style bits, plus 0x20 only outside edit mode. CreateParams is read when
    /// the handle is created, which is why Edit has to recreate the handle for a mode change to
    /// take effect.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08080080; if (!editing) cp.ExStyle |= 0x20; return cp; } }
    /// <summary>
    /// Does nothing when the mode is unchanged. Otherwise it rebuilds the handle with the new
    /// styles and re-places the panel inside the owner's Bounds.
    /// </summary>
    internal void Edit(bool value) { if (editing == value) return; editing = value; RecreateHandle(); Place(owner.Bounds); }
    /// <summary>
    /// A reason counts only when it is non-empty and is neither a "Local survey…" text nor the FSS
    /// discovery-order text.
    /// </summary>
    private static bool HasTargetReason(Dictionary<string, object> row) { string reason = OverlayJson.Str(row, "reason", ""); return reason.Length > 0 && !reason.StartsWith("Local survey") && reason != "FSS discovery order"; }
    /// <summary>
    /// Picks the first of three visible rows so that the selected row is the last one shown. Index
    /// 5 gives start 3 (rows 3–5). Any index below 3, including -1 when nothing matches, gives 0.
    /// </summary>
    internal int TargetStart(List<Dictionary<string, object>> rows) { int selected = rows.FindIndex(r => OverlayJson.Str(r, "id", "") == owner.Model.Current.selected); return selected < 3 ? 0 : selected - 2; }
    /// <summary>
    /// A row flagged bioDeferred is shown as deferred unless the commander is partway through a
    /// sample (1 or 2 taken) on the body with this name in the same system address. With no current
    /// commander, only the flag counts.
    /// </summary>
    internal bool TargetDeferred(Dictionary<string, object> row) { OverlayCommander c = owner.Model.Current; OverlaySample local = c == null ? null : c.sample; bool localBody = local != null && local.address == c.address && local.body == OverlayJson.Str(row, "name", "") && local.count > 0 && local.count < 3; return OverlayJson.Bool(row, "bioDeferred") && !localBody; }
    internal List<string> TargetDetails(Dictionary<string, object> row)
    {
        List<string> lines = new List<string>(); OverlayModel m = owner.Model; OverlayCommander c = m.Current;
        int id = (int)OverlayJson.Num(row, "id", -1);
        // Takes surveyBiology when present, otherwise candidates. It drops entries marked complete
        // or ruledOut and keeps only the first entry for each name.
        List<Dictionary<string, object>> candidates = OverlayJson.Rows(OverlayJson.Get(row, "surveyBiology") ?? OverlayJson.Get(row, "candidates")).Where(r => !OverlayJson.Bool(r, "complete") && !OverlayJson.Bool(r, "ruledOut")).GroupBy(r => OverlayJson.Str(r, "name", "")).Select(g => g.First()).ToList();
        // Completed keys have the form address:id:species. Any candidate whose name equals the
        // SpeciesIdentity of the rest of a key with this body's prefix is removed. For example,
        // with address 7 and id 4, the key "7:4:X" removes the candidate named
        // SpeciesIdentity("X").
        if (c != null) candidates = candidates.Where(r => !c.completed.Keys.Any(key => key.StartsWith(c.address + ":" + id + ":", StringComparison.Ordinal) && m.SpeciesIdentity(key.Substring((c.address + ":" + id + ":").Length)) == OverlayJson.Str(r, "name", ""))).ToList();
        OverlaySample local = c == null ? null : c.sample;
        // The live sample counts as being on this body when it shares the system address and its
        // body name matches either a model body carrying this row's id or the row's own name.
        bool localBody = local != null && local.address == c.address && (m.Bodies.Any(b => b.id == id && b.name == local.body) || OverlayJson.Str(row, "name", "") == local.body);
        var sibling = OverlayJson.Obj(OverlayJson.Get(row, "bioAlternative"));
        // With one or two samples already taken here, the "visit elsewhere" and best-coverage
        // headlines are suppressed, so the list shows the species in progress.
        bool currentHasChosenBioHere = localBody && local.count > 0 && local.count < 3;
        // A non-empty bioAlternative object means another body shares these bios. If this row is
        // also deferred, the method returns early, so only the redirect, the counts and the
        // mapping note appear.
        if (!currentHasChosenBioHere && sibling.Count > 0)
        {
            var here = OverlayJson.Obj(OverlayJson.Get(row, "bioCoverage"));
            lines.Add("Visit " + Short(OverlayJson.Str(sibling, "bodyName", ""), c == null ? "" : c.system) + " first - overlapping bios");
            lines.Add(OverlayJson.Num(sibling, "signals", 0) + " signals / " + OverlayJson.Num(sibling, "possibilities", 0) + " candidates there; " + OverlayJson.Num(here, "signals", 0) + " / " + OverlayJson.Num(here, "possibilities", 0) + " here");
            if (OverlayJson.Bool(row, "mapping")) lines.Add("Mapping still needed here");
            if (TargetDeferred(row)) return WrapTargetDetails(lines);
        }
        else if (!currentHasChosenBioHere && OverlayJson.Str(row, "coverageReason", "").StartsWith("Best bio coverage"))
        {
            var here = OverlayJson.Obj(OverlayJson.Get(row, "bioCoverage"));
            lines.Add("Best coverage: " + OverlayJson.Num(here, "signals", 0) + " signals / " + OverlayJson.Num(here, "possibilities", 0) + " candidates");
        }
        // Only confirmed species with fewer than three samples are listed. For the species being
        // sampled here, the live count replaces the stored one, and Math.Max clamps negative
        // counts to 0.
        foreach (var r in candidates.Where(r => OverlayJson.Bool(r, "confirmed")))
        {
            string name = OverlayJson.Str(r, "name", "");
            int samples = (int)OverlayJson.Num(r, "samples", 0);
            if (localBody && m.SpeciesIdentity(local.species) == name) samples = local.count;
            if (samples < 3) lines.Add(name + " - " + Math.Max(0, samples) + "/3 samples");
        }
        // Covers an in-progress local sample that is missing from the confirmed candidates, using
        // the sample's own name.
        if (localBody && local.count < 3 && !candidates.Any(r => OverlayJson.Bool(r, "confirmed") && OverlayJson.Str(r, "name", "") == m.SpeciesIdentity(local.species))) lines.Add(local.name + " - " + local.count + "/3 samples");
        // Unconfirmed candidates are listed under a header that depends on needsDss. The species
        // currently being sampled here is left out so it does not appear twice.
        var possible = candidates.Where(r => !OverlayJson.Bool(r, "confirmed") && (!localBody || m.SpeciesIdentity(local.species) != OverlayJson.Str(r, "name", ""))).ToList();
        if (possible.Count > 0) { lines.Add(OverlayJson.Bool(row, "needsDss") ? "Possible - DSS needed" : "Possible - identify on surface"); foreach (var r in possible) lines.Add(OverlayJson.Str(r, "name", "") + (OverlayJson.Bool(r, "needsData") ? " (more data)" : "")); }
        // Adds a detection only when no remaining candidate shares its genus. DSS detections are
        // labelled "DSS:" and the rest "Possible:".
        foreach (var detection in OverlayJson.Rows(OverlayJson.Get(row, "bioDetections")))
        {
            string name = OverlayJson.Str(detection, "name", "");
            if (name.Length > 0 && !candidates.Any(r => OverlayJson.Str(r, "genus", "") == OverlayJson.Str(detection, "genus", ""))) lines.Add((OverlayJson.Str(detection, "source", "") == "DSS" ? "DSS: " : "Possible: ") + name);
        }
        // These fallbacks apply only when nothing else was produced: first the target's own
        // reason, then a waiting note if signals exist but biology is not complete.
        if (lines.Count == 0) { if (HasTargetReason(row)) lines.Add(OverlayJson.Str(row, "reason", "")); if (OverlayJson.Num(row, "bioSignals", 0) > 0 && !OverlayJson.Bool(row, "bioComplete")) lines.Add("Biology names awaiting scan / sync"); }
        return WrapTargetDetails(lines);
    }
    /// <summary>
    /// Greedy word wrap at the 8 pt size DrawTargets uses, within Width - 2*TextInset - 6. This
    /// keeps the line count, and so ContentHeight, equal to what is painted. A word wider than the
    /// limit still gets its own line. An empty input line produces nothing, because current stays
    /// empty.
    /// </summary>
    private List<string> WrapTargetDetails(List<string> lines)
    {
        var wrapped = new List<string>();
        using (Font font = new Font("Segoe UI", 8f))
        {
            foreach (string text in lines)
            {
                string current = "";
                foreach (string word in text.Split(' '))
                {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    // The unbounded width stops the measurer from wrapping, so the result is the
                    // single-line width of the whole candidate text.
                    int width = TextRenderer.MeasureText(candidate, font, new Size(int.MaxValue, 22), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    if (current.Length > 0 && width > Width - 2 * TextInset - 6) { wrapped.Add(current); current = word; }
                    else current = candidate;
                }
                if (current.Length > 0) wrapped.Add(current);
            }
        }
        return wrapped;
    }
    /// <summary>
    /// Jump info appears only when the arrivalInfo preference is on and the jump info reports
    /// itself visible for the current model.
    /// </summary>
    private bool ShowJump { get { return owner.Preferences.arrivalInfo && owner.JumpInfo.Visible(owner.Model); } }
    /// <summary>
    /// Uses 66 px when the plotted route has a next stop, 48 px when there is only a next system or
    /// jump info, and 28 px otherwise, plus 16 px for the jump line. A route with a next stop and
    /// jump info gives 82 px.
    /// </summary>
    private int RouteHeight { get { return (new OverlayRoute(owner.Model).next >= 0 ? 66 : owner.Model.NextSystem.Length > 0 || ShowJump ? 48 : 28) + (ShowJump ? 16 : 0); } }
    internal int ContentHeight
    {
        get
        {
            // Adds 16 px for a reminder notice while it has not expired and 36 px for the two
            // arrival lines.
            if (Kind == "route") return RouteHeight + (owner.Preferences.reminders && DateTime.UtcNow < owner.Model.NoticeUntil ? 16 : 0) + (owner.ShowArrival ? 36 : 0);
            // Keeps the radar roughly square. DrawRadar fits its disc into min(Width-18,
            // Height-48).
            if (Kind == "radar") return Width + 30;
            // 43 px of header, then 19 px plus 14 px per wrapped detail line for each of up to
            // three visible rows (or 18 px for the empty message), plus 17 px for the paging
            // footer when more than three targets exist. Two rows with 2 and 0 details give 43 +
            // 47 + 19 = 109.
            if (Kind == "targets") { var targets = owner.Targets(); return 43 + (targets.Count == 0 ? 18 : targets.Skip(TargetStart(targets)).Take(3).Sum(r => 19 + TargetDetails(r).Count * 14)) + (targets.Count > 3 ? 17 : 0); }
            // 19 px per line plus 12 px of padding, plus 8 px for the visor's top offset. Five
            // lines on a visor give 115 px.
            return SampleLines().Count * 19 + 12 + (Visor ? 8 : 0);
        }
    }

    internal void Place(Rectangle area)
    {
        // A one-time migration caps each stored non-route width fraction to a pixel width divided
        // by the area width. In a 1920 px area, radar is capped near 0.13. Setting the version and
        // saving keeps it from running again.
        if (owner.Preferences.compactLayoutVersion < 1)
        {
            foreach (KeyValuePair<string, OverlayPlacement> entry in owner.Preferences.positions)
                if (entry.Key != "route") entry.Value.w = Math.Min(entry.Value.w, (entry.Key == "radar" ? 250.0 : entry.Key == "sample" ? 380.0 : 320.0) / area.Width);
            owner.Preferences.compactLayoutVersion = 1; owner.SavePreferences();
        }
        OverlayPlacement p; int w; int x; int y;
        // Stored placements are fractions of the area. Width is held to at least the minimum, and
        // position is clamped below.
        if (owner.Preferences.positions.TryGetValue(Kind, out p))
        {
            w = Math.Max(MinimumSize.Width, (int)(p.w * area.Width));
            x = area.X + (int)(p.x * area.Width);
            y = area.Y + (int)(p.y * area.Height);
        }
        else
        {
            // Defaults place route centred 10 px from the top, sample centred 88 px down, radar 12
            // px inside the right edge, and targets 12 px from the left at one third of the
            // height.
            w = Kind == "route" ? 660 : Kind == "sample" ? 380 : Kind == "targets" ? 320 : 250;
            x = Kind == "route" || Kind == "sample" ? area.X + (area.Width - w) / 2 : Kind == "radar" ? area.Right - w - 12 : area.X + 12;
            y = Kind == "route" ? area.Y + 10 : Kind == "sample" ? area.Y + 88 : area.Y + area.Height / 3;
        }
        // Width is set before ContentHeight is read, because targets and sample heights depend on
        // word wrapping at the current width.
        int clientWidth = Math.Min(w, area.Width);
        if (Width != clientWidth) Width = clientWidth;
        int clientHeight = Math.Min(ContentHeight, area.Height);
        // Clamps the position so the whole panel stays inside the area, even at the area's right
        // and bottom edges.
        Rectangle target = new Rectangle(Math.Max(area.Left, Math.Min(area.Right - Width, x)), Math.Max(area.Top, Math.Min(area.Bottom - clientHeight, y)), Width, clientHeight);
        if (Bounds != target) Bounds = target;
        SyncShape();
    }

    /// <summary>
    /// Draws one unwrapped line in a 22 px box, with an ellipsis when it is too long. Text is
    /// centred for visor and route panels. On a visor, reserveRight is taken from both sides to
    /// keep the text centred; elsewhere it narrows only the right side.
    /// </summary>
    private void TextLine(Graphics g, string text, float y, Color color, float size = 10f, bool bold = false, int reserveRight = 0)
    {
        using (Font font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular))
        using (SolidBrush brush = new SolidBrush(color))
        using (StringFormat format = new StringFormat { Alignment = Visor || Kind == "route" ? StringAlignment.Center : StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        {
            RectangleF textBox = new RectangleF(TextInset + (Visor ? reserveRight : 0), y, Math.Max(1, Width - 2 * TextInset - reserveRight * (Visor ? 2 : 1)), 22f);
            g.DrawString(text, font, brush, textBox, format);
        }
    }
    /// <summary>
    /// Formats with no decimals and current-culture digit grouping.
    /// </summary>
    private static string N(double n) { return n.ToString("N0"); }
    /// <summary>
    /// Drops a leading "system " prefix, so "Alpha 3" in system "Alpha" becomes "3". Other names
    /// pass through unchanged.
    /// </summary>
    private static string Short(string text, string system) { return text.StartsWith(system + " ") ? text.Substring(system.Length + 1) : text; }

    protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); Render(e.Graphics); }
    /// <summary>
    /// Clears to transparent, fills and outlines the panel path, and draws content clipped to it.
    /// The graphics state is saved and restored in finally, so the clip and smoothing changes never
    /// outlast the call.
    /// </summary>
    internal void Render(Graphics g)
    {
        SyncShape(); g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Color.Transparent); GraphicsState saved = g.Save();
        try
        {
            using (GraphicsPath path = PanelPath())
            {
                g.SetClip(path);
                using (SolidBrush fill = new SolidBrush(Ink)) g.FillPath(fill, path);
                using (Pen border = new Pen(Color.FromArgb(65, 105, 118))) g.DrawPath(border, path);
                if (!Visor)
                {
                    // Non-visor panels get a short amber accent along the top-left (ending at a
                    // third of the width or CornerCut+64, whichever is smaller) and a cyan trim
                    // near the bottom-right.
                    using (Pen accent = new Pen(Amber, 2f)) g.DrawLine(accent, CornerCut + 8, 1, Math.Min(Width / 3, CornerCut + 64), 1);
                    using (Pen trim = new Pen(Cyan, 1f)) g.DrawLine(trim, Width - CornerCut - 44, Height - 2, Width - CornerCut - 8, Height - 2);
                }
                DrawContent(g);
            }
        }
        finally { g.Restore(saved); }
    }
    private void DrawRoute(Graphics g, OverlayModel m, OverlayCommander c)
    {
        // The route is rebuilt from the model on every paint, so the indices below always match
        // current data.
        OverlayRoute route = new OverlayRoute(m);
        int nextStop = route.next;
        Dictionary<string, object> nextRow = nextStop >= 0 ? route.rows[nextStop] : null;
        string destination = nextRow == null ? m.NextSystem : OverlayJson.Str(nextRow, "StarSystem", "");
        string star = nextRow == null ? m.NextStar : OverlayJson.Str(nextRow, "StarClass", "");
        // When jump info is shown, its system and star replace the route's next stop in the
        // headline.
        if (ShowJump)
        {
            destination = owner.JumpInfo.Data.system;
            star = owner.JumpInfo.Star;
        }
        // "Here:" is used when the jump info describes the commander's current system address;
        // otherwise "Next:". An empty star class is reported as unknown rather than non-scoopable.
        TextLine(g, destination.Length == 0 ? c.system + " · no plotted route" : (ShowJump && owner.JumpInfo.Data.address == c.address ? "Here: " : "Next: ") + destination + "  [" + star + "]" + (star.Length == 0 ? " · unknown class" : OverlayRoute.Scoopable(star) ? " · scoopable" : " · non-scoopable"), 5f, Cyan, 10, true);
        // With 5 route rows and next stop 2, the details read "2 / 4 · 3 jumps left".
        string details = nextRow == null ? (ShowJump && owner.JumpInfo.Data.address == c.address ? "Arrived · no next plotted jump" : destination.Length > 0 ? "Target outside plotted route" : "") :
            (nextStop + " / " + (route.rows.Count - 1) + " · " + (route.rows.Count - nextStop) + " jumps left");
        if (nextRow != null && route.measured) details += " · next " + route.distances[nextStop].ToString("N1") + " LY · " + route.total.ToString("N0") + " LY total";
        if (nextRow != null && !route.measured) details += " · distance unavailable";
        TextLine(g, details, 24f, Muted, 8f);
        // The bars, or the star-class chain, move down 16 px when the jump line occupies y 40.
        if (nextRow != null && owner.Preferences.routeStyle == "Whole journey bars") DrawJourney(g, route, c.maxJump, 51 + (ShowJump ? 16 : 0));
        else if (nextRow != null)
        {
            // Lists star classes from the next stop onward, shows class "N" with a star mark and a
            // missing class as "?".
            string detailText = string.Join(" → ", route.rows.Skip(nextStop).Select(r => OverlayJson.Str(r, "StarClass", "") == "N" ? "N ★" : OverlayJson.Str(r, "StarClass", "?")));
            TextLine(g, detailText, 43 + (ShowJump ? 16 : 0), Amber, 9f);
        }
        if (ShowJump)
        {
            OverlayArrival jump = owner.JumpInfo.Data;
            TextLine(g, jump.status == "loading" ? "EDSM · loading discovery dates…" : jump.status == "known" ? jump.DatesLine : jump.status == "unknown" ? "EDSM · no system record · discovery / last entry unavailable" : "EDSM · discovery / last entry unavailable", 40f, Muted, 8f);
        }
        // Arrival lines sit just above and below the base route height, inside the 36 px
        // ContentHeight adds for them.
        if (owner.ShowArrival) { TextLine(g, owner.Arrival.DiscoveryLine, RouteHeight - 3, Muted, 8f); TextLine(g, owner.Arrival.TrafficLine, RouteHeight + 14, Muted, 8f); }
        // The notice goes below the arrival lines when they are present, matching the extra 16 px
        // in ContentHeight.
        if (owner.Preferences.reminders && DateTime.UtcNow < m.NoticeUntil) TextLine(g, m.Notice, RouteHeight - 3 + (owner.ShowArrival ? 36 : 0), Amber, 8f);
    }
    /// <summary>
    /// Route stops are fractions from 0 to 1 along the rail, and segment i spans stop i-1 to stop
    /// i. Smoothing is switched off for crisp one-pixel lines and restored at the end.
    /// </summary>
    private void DrawJourney(Graphics g, OverlayRoute route, double jumpRange, float y)
    {
        float x = TextInset, width = Width - 2 * TextInset; GraphicsState state = g.Save(); g.SmoothingMode = SmoothingMode.None;
        using (Pen rail = new Pen(Color.FromArgb(55,71,79),2)) g.DrawLine(rail, x, y, x + width, y);
        for (int i = 1; i < route.rows.Count; i++)
        {
            float left = x + (float)route.stops[i-1]*width, right = x + (float)route.stops[i]*width;
            // Boosted segments are bright blue and others grey. Passed segments are then
            // overridden with a dark grey, and the next segment with cyan; the later assignment
            // wins.
            bool done = i < route.next; Color c = route.Boosted(i, jumpRange) ? Color.FromArgb(41,168,215) : Color.FromArgb(75,109,121);
            if (done) c = Color.FromArgb(45,60,68); if (i == route.next) c = Cyan;
            using (Pen seg = new Pen(c,route.Boosted(i, jumpRange)||i==route.next ? 3 : 1)) g.DrawLine(seg,left,y,right,y);
            string star = OverlayJson.Str(route.rows[i],"StarClass","");
            // Scoopable stars get 7 px ticks and others 3 px. Missing classes are muted and passed
            // ones brownish.
            int tick = OverlayRoute.Scoopable(star) ? 7 : 3;
            using (Pen mark = new Pen(done ? Color.FromArgb(94,82,61) : star.Length == 0 ? Muted : Amber,1)) g.DrawLine(mark,right,y-tick,right,y+tick);
        }
        // A tall cyan bar marks the ship's current stop, and a small downward triangle caps the
        // next stop.
        if (route.current >= 0)
        {
            float here = x + (float)route.stops[route.current] * width;
            using (Pen ship = new Pen(Cyan, 2)) g.DrawLine(ship, here, y - 9, here, y + 9);
        }
        if (route.next >= 0)
        {
            float destination = x + (float)route.stops[route.next] * width;
            using (SolidBrush cap = new SolidBrush(Cyan)) g.FillPolygon(cap, new[] { new PointF(destination - 3, y - 10), new PointF(destination + 3, y - 10), new PointF(destination, y - 6) });
        }
        g.Restore(state);
    }
    /// <summary>
    /// Builds the sample panel's biology list for the body in view, merging survey data, completed
    /// keys, the live sample and raw detections, matched by name without regard to case.
    /// </summary>
    internal List<IdleBioLabel> IdleBiology()
    {
        OverlayModel m = owner.Model; OverlayCommander c = m.Current; var labels = new List<IdleBioLabel>();
        if (c == null) return labels;
        // The body comes from the live position when known, else from the commander. Its id comes
        // from a model body with that name, else from the selected row, else -1.
        string body = m.Position != null ? m.Position.body : c.body; var row = owner.Selected();
        OverlayBody match = m.Bodies.FirstOrDefault(b => b.name == body);
        int id = match != null ? match.id : (int)OverlayJson.Num(row, "id", -1);
        string prefix = c.address + ":" + id + ":";
        // Completed species for this body, taken from keys that start with address:id: and mapped
        // through SpeciesIdentity.
        var completed = new HashSet<string>(c.completed.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).Select(k => m.SpeciesIdentity(k.Substring(prefix.Length))), StringComparer.OrdinalIgnoreCase);
        var list = OverlayJson.Rows(OverlayJson.Get(row, "surveyBiology") ?? OverlayJson.Get(row, "candidates")).Where(r => !OverlayJson.Bool(r,"ruledOut"));
        // Duplicate names merge: complete is ORed in, and possible stays true only if every copy
        // is unconfirmed and incomplete.
        foreach (var r in list)
        {
            string name = OverlayJson.Str(r, "name", ""); if (name.Length == 0) continue; bool complete = OverlayJson.Bool(r,"complete") || completed.Contains(name);
            var current = labels.FirstOrDefault(r2 => r2.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (current == null) labels.Add(new IdleBioLabel { name = name, complete = complete, possible = !complete && !OverlayJson.Bool(r, "confirmed") });
            else { current.complete |= complete; current.possible &= !complete && !OverlayJson.Bool(r, "confirmed"); }
        }
        // Completed species missing from the survey data still appear, marked complete.
        foreach (string name in completed)
            if (!labels.Any(r => r.name.Equals(name, StringComparison.OrdinalIgnoreCase))) labels.Add(new IdleBioLabel { name = name, complete = true });
        // A matching live sample marks its species complete at three samples and always clears
        // possible. The name falls back to the sample's own name when SpeciesIdentity is empty.
        if (owner.MatchingSample)
        {
            OverlaySample sample = c.sample;
            string name = m.SpeciesIdentity(sample.species);
            if (string.IsNullOrEmpty(name)) name = sample.name;
            var sampled = labels.FirstOrDefault(r => r.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (sampled == null) labels.Add(new IdleBioLabel { name = name, complete = sample.count >= 3 });
            else { sampled.complete |= sample.count >= 3; sampled.possible = false; }
        }
        // A detection is added as "(species unknown)" only when no label has its name or starts
        // with its genus plus a space. For example, genus "G" is already covered by a label "G x".
        foreach (var detection in OverlayJson.Rows(OverlayJson.Get(row, "bioDetections")))
        {
            string name = OverlayJson.Str(detection, "name", ""), genus = OverlayJson.Str(detection, "genus", "");
            if (name.Length > 0 && !labels.Any(r => r.name.Equals(name, StringComparison.OrdinalIgnoreCase) || (genus.Length > 0 && r.name.StartsWith(genus + " ", StringComparison.OrdinalIgnoreCase)))) labels.Add(new IdleBioLabel { name = name + " (species unknown)" });
        }
        return labels;
    }
    /// <summary>
    /// Packs labels into rows that fit the inner width (at least 40 px), joined by " | ".
    /// </summary>
    internal List<List<IdleBioLabel>> IdleBioRows()
    {
        var rows = new List<List<IdleBioLabel>>(); var row = new List<IdleBioLabel>(); float width = 0; int limit = Math.Max(40, Width - 2 * TextInset - 4);
        using (Font font = new Font("Segoe UI", 9f))
        {
            Func<string,int> measure = text => TextRenderer.MeasureText(text, font, new Size(int.MaxValue, 22), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int separator = measure(" | ");
            foreach (var label in IdleBiology())
            {
                int itemWidth = measure(label.Text);
                // Closes the current row when adding the separator and this label would pass the
                // limit.
                if (row.Count > 0 && width + separator + itemWidth > limit) { rows.Add(row); row = new List<IdleBioLabel>(); width = 0; }
                // A label wider than the limit is split at spaces. Every full piece becomes a row
                // of its own, and the final piece starts the new current row with the width reset
                // to its size. Pieces carry the already suffixed text as their name and keep only
                // the complete flag.
                if (itemWidth > limit)
                {
                    string current = "";
                    foreach (string word in label.Text.Split(' '))
                    {
                        string trial = current.Length == 0 ? word : current + " " + word;
                        if (current.Length > 0 && measure(trial) > limit) { rows.Add(new List<IdleBioLabel> { new IdleBioLabel { name = current, complete = label.complete } }); current = word; }
                        else current = trial;
                    }
                    if (current.Length > 0) { row.Add(new IdleBioLabel { name = current, complete = label.complete }); width = measure(current); }
                }
                else {
                    if (row.Count > 0) width += separator; row.Add(label); width += itemWidth;
                }
            }
        }
        if (row.Count > 0) rows.Add(row);
        return rows;
    }

    /// <summary>
    /// Centres one packed row using typographic measuring, with trailing spaces counted so the " |
    /// " separator width includes its spaces. The row never starts left of TextInset.
    /// </summary>
    private void DrawIdleBioRow(Graphics g, List<IdleBioLabel> row, float y)
    {
        using (Font font = new Font("Segoe UI", 9f))
        using (Font done = new Font("Segoe UI", 9f, FontStyle.Strikeout))
        using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            float separator = g.MeasureString(" | ", font, int.MaxValue, format).Width;
            float total = row.Sum(r => g.MeasureString(r.Text, r.complete ? done : font, int.MaxValue, format).Width) + separator * Math.Max(0, row.Count - 1);
            float x = Math.Max(TextInset, (Width - total) / 2f);
            for (int i = 0; i < row.Count; i++)
            {
                var label = row[i];
                if (i > 0) { using (SolidBrush separatorBrush = new SolidBrush(Muted)) g.DrawString(" | ", font, separatorBrush, x, y, format); x += separator; }
                // Colours: complete entries light green (drawn in the struck-through font),
                // possible entries muted, the rest white.
                using (SolidBrush brush = new SolidBrush(label.complete ? Color.LightGreen : label.possible ? Muted : Color.White)) g.DrawString(label.Text, label.complete ? done : font, brush, x, y, format);
                x += g.MeasureString(label.Text, label.complete ? done : font, int.MaxValue, format).Width;
            }
        }
    }

    /// <summary>
    /// Values of a million or more print as millions with up to two decimals, so 2,500,000 becomes
    /// "2.5M". Smaller values use grouped whole numbers, so 999,999 stays "999,999".
    /// </summary>
    private static string CompactCredits(double n) { return n >= 1000000 ? (n / 1000000).ToString("0.##", CultureInfo.InvariantCulture) + "M" : N(n); }
    private List<string> SampleLines()
    {
        OverlayModel m = owner.Model; OverlayCommander c = m.Current; var lines = new List<string>();
        if (c == null) { lines.Add("Waiting for surface data"); return lines; }
        OverlaySample s = c.sample; var row = owner.Selected();
        // A sample with fewer than three samples taken switches to sampling guidance; otherwise
        // the idle body summary is shown.
        bool sampleCandidate = owner.MatchingSample && s.count < 3;
        if (sampleCandidate)
        {
            lines.Add(s.name + "  " + s.count + "/3");
            var guide = m.Guidance();
            // Guidance reports clear, or the remaining metres and bearing to clear ground. It is
            // null until a position is known.
            lines.Add(guide == null ? "Distance unavailable · awaiting position" : guide.clear ? "CLEAR TO SAMPLE" : N(guide.metres) + " m to clear · " + N(guide.bearing) + "°");
            lines.Add("Separation " + N(s.minimum) + " m · direction ignores terrain");
        }
        else
        {
            string body = m.Position != null ? m.Position.body : c.body; lines.Add(Short(body, c.system));
            var bodyRow = m.Bodies.FirstOrDefault(b => b.name == body);
            // Signal count and gravity come from the selected row when it has data, else from the
            // model body with this name. A negative body gravity is shown as unknown.
            int signals = row.Count > 0 ? (int)OverlayJson.Num(row, "bioSignals", 0) : (bodyRow == null ? 0 : bodyRow.bio);
            string gravity = row.Count > 0 && OverlayJson.Get(row,"gravity") != null ? OverlayJson.Num(row,"gravity",0).ToString("0.00")+" g" : bodyRow != null && bodyRow.gravity >= 0 ? bodyRow.gravity.ToString("0.00")+" g" : "gravity unknown";
            lines.Add(signals + " biological signal" + (signals==1?"":"s") + " · " + IdleBiology().Count(r=>r.complete) + " complete · " + gravity);
            var bioRows = IdleBioRows();
            foreach (var text in bioRows.Select(r => string.Join(" | ", r.Select(x => x.Text)))) lines.Add(text);
            if (bioRows.Count == 0 && signals > 0) lines.Add("Biology names awaiting DSS / sync");
            if (OverlayJson.Get(row,"bioMax") != null) lines.Add("Estimated bio: " + CompactCredits(OverlayJson.Num(row,"bioMin",0)) + " - " + CompactCredits(OverlayJson.Num(row,"bioMax",0)) + " CR");
            // Only when raw inventory is known: lists the two materials with the highest
            // percentage on this body whose stock is missing or below the target.
            var stock = OverlayJson.Rows(OverlayJson.Get(row,"materials")).Where(r => c.rawKnown && (!c.raw.ContainsKey(OverlayJson.Str(r,"name","").ToLowerInvariant()) || c.raw[OverlayJson.Str(r,"name","").ToLowerInvariant()] < owner.Preferences.materialTarget)).OrderByDescending(r => OverlayJson.Num(r,"percent",0)).Take(2).ToList();
            if (stock.Count > 0) lines.Add("Stock low: " + string.Join(", ", stock.Select(r => OverlayJson.Str(r,"name","") + " " + OverlayJson.Num(r,"percent",0).ToString("0.0") + "%")));
        }
        // Each bookmark becomes a "Return:" line. DrawSample finds these lines by their prefix to
        // place the compass arrows.
        foreach (SurfacePoint pin in m.BioBookmarks())
        {
            double distance = SurfaceMath.Distance(m.Position, pin, m.Position.radius);
            lines.Add("Return: " + pin.label + " · " + N(distance) + " m · " + N(SurfaceMath.Bearing(m.Position, pin)) + "°");
        }
        if (m.InSrv && c.rawKnown) lines.Add(m.Supplies());
        return lines;
    }
    /// <summary>
    /// Each line's y is 5 + 19*i, plus 6 on a visor, matching the 19 px step in ContentHeight.
    /// Arrowed lines reserve 28 px on the right.
    /// </summary>
    private void DrawSample(Graphics g, OverlayModel m, OverlayCommander c)
    {
        var lines = SampleLines(); var rows = (owner.MatchingSample && OverlayExtensions.sampleActive(m)) ? new List<List<IdleBioLabel>>() : IdleBioRows();
        for (int i = 0; i < lines.Count; i++)
        {
            float y = 5 + (Visor ? 6 : 0) + i * 19;
            if (i >= 2 && i < 2 + rows.Count) DrawIdleBioRow(g, rows[i - 2], y);
            else TextLine(g, lines[i], y, i==0?Cyan:i==1?Amber:Muted, i==0?10:9, i==0, (i==1 && owner.MatchingSample && OverlayExtensions.sampleActive(m)) || lines[i].StartsWith("Return: ") ? 28 : 0);
        }
        // Return arrows line up with the first "Return:" line and point relative to the current
        // heading, 10 px below each text top.
        var returns = m.BioBookmarks(); int lineIndex = lines.FindIndex(line => line.StartsWith("Return: "));
        for (int i = 0; i < returns.Count; i++)
            DrawCompass(g, SurfaceMath.Bearing(m.Position, returns[i]) - m.Position.heading, Width - TextInset - 12, 15 + (Visor ? 6 : 0) + (lineIndex + i) * 19, Amber);
        var guide = owner.MatchingSample && OverlayExtensions.sampleActive(m) ? m.Guidance() : null;
        if (guide != null && !guide.clear && m.Position != null)
        {
            float x = Width - TextInset - 12, sampleY = 33 + (Visor ? 6 : 0);
            double sampleAngle = (guide.bearing - m.Position.heading) * Math.PI / 180;
            using (Pen pen = new Pen(Cyan, 2) { EndCap = LineCap.ArrowAnchor })
                g.DrawLine(pen, x, sampleY, x + (float)Math.Sin(sampleAngle) * 11f, sampleY - (float)Math.Cos(sampleAngle) * 11f);
        }
    }
    /// <summary>
    /// Draws a 15 px arrow near (x, y): 0° points up and angles grow clockwise. At 90° the arrow
    /// runs from (x-7, y) to (x+8, y), pointing right.
    /// </summary>
    private static void DrawCompass(Graphics g, double degrees, float x, float y, Color color)
    {
        double angle = degrees * Math.PI / 180;
        using (Pen pen = new Pen(color, 2) { EndCap = LineCap.ArrowAnchor })
            g.DrawLine(pen, x - (float)Math.Sin(angle) * 7, y + (float)Math.Cos(angle) * 7, x + (float)Math.Sin(angle) * 8, y - (float)Math.Cos(angle) * 8);
    }

    /// <summary>
    /// Draws parts side by side in bold, each in the colour at the same index. Empty parts are
    /// skipped. It stops after the first part that overflows, which is drawn ellipsised in the
    /// space left.
    /// </summary>
    private void TargetLine(Graphics g, string[] parts, Color[] colors, float y)
    {
        using (Font font = new Font("Segoe UI", 9f, FontStyle.Bold))
        using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            format.Trimming = StringTrimming.EllipsisCharacter;
            float x = TextInset, right = Width - TextInset;
            for (int i = 0; i < parts.Length && x < right; i++)
            {
                string part = parts[i]; if (part.Length == 0) continue;
                float width = g.MeasureString(part, font, int.MaxValue, format).Width;
                float remaining = right - x;
                using (SolidBrush brush = new SolidBrush(colors[i])) g.DrawString(part, font, brush, new RectangleF(x, y, remaining, 22), format);
                if (width > remaining) break;
                x += width;
            }
        }
    }
    /// <summary>
    /// Blends from white at 1 g or less to orange at 4 g or more; invalid or negative values give
    /// Muted. At 2.5 g the ratio is 0.5, giving (255, 164, 160), and 4 g gives (255, 72, 64).
    /// </summary>
    internal static Color GravityColor(double gravity)
    {
        if (gravity < 0 || double.IsNaN(gravity) || double.IsInfinity(gravity)) return Muted;
        double ratio = Math.Max(0, Math.Min(1, (gravity - 1.0) / 3.0));
        return Color.FromArgb(255, (int)Math.Round(255 - 183 * ratio), (int)Math.Round(255 - 191 * ratio));
    }
    private void DrawTargets(Graphics g, OverlayModel m, OverlayCommander c)
    {
        var rows = owner.Targets();
        TextLine(g, "Survey · " + rows.Count + (rows.Count == 1 ? " target · " : " targets · ") + owner.Preferences.goal, 5, Cyan, 10, true);
        // The subtitle depends on whether the summary is fresh, matches cached data, or is
        // neither.
        TextLine(g, m.SummaryFresh ? "Personal discovery priorities" : m.SummaryMatches ? "Cached priorities" : "Local survey order", 24, Muted, 8);
        int start = TargetStart(rows); float y = 43;
        foreach (var row in rows.Skip(start).Take(3))
        {
            // With no explicit selection, the row whose id equals the model's TargetBody is
            // highlighted. A row without an id reads as -2.
            bool selected = OverlayJson.Str(row,"id","") == c.selected || (string.IsNullOrEmpty(c.selected) && (int)OverlayJson.Num(row,"id",-2) == m.TargetBody);
            bool deferred = TargetDeferred(row);
            double gravity = owner.TargetGravity(row);
            // The parts line up one for one with the colour array below: marker, index, name,
            // gravity, bio count and DSS hint.
            string[] parts = { selected ? "› " : "", (rows.IndexOf(row)+1)+". ", Short(OverlayJson.Str(row,"name",""), c.system), " · ", gravity < 0 ? "? g" : gravity.ToString("0.00", CultureInfo.InvariantCulture)+" g", " · ", OverlayJson.Num(row,"bioSignals",0)+" BIO", OverlayJson.Bool(row,"mapping") ? " · DSS" : OverlayJson.Bool(row,"needsDss") ? " · DSS?" : "" };
            TargetLine(g,parts,new[]{Amber,Cyan,selected?Amber:deferred?Muted:Color.White,Muted,GravityColor(gravity),Muted,deferred?Muted:Color.LightGreen,Muted},y);
            var details = TargetDetails(row);
            for (int i=0;i<details.Count;i++) TextLine(g,details[i],y+15+i*14,Muted,8);
            // Steps by 19 px plus 14 px per detail line, the same arithmetic ContentHeight uses
            // for the targets panel.
            y += 19 + details.Count * 14;
        }
        if (rows.Count == 0) TextLine(g,"No outstanding targets",43,Muted,9);
        // Shows the visible range, for example "4–6 of 7" when start is 3.
        if (rows.Count > 3) TextLine(g,(start+1)+"–"+Math.Min(start+3,rows.Count)+" of "+rows.Count+" · Ctrl+Alt+N next",Height-18,Muted,8);
    }
    /// <summary>
    /// Loading and waiting states replace all content. In edit mode a resize grip glyph is drawn at
    /// GripX.
    /// </summary>
    private void DrawContent(Graphics g)
    {
        if (owner.JournalCatchingUp) { TextLine(g, Kind.ToUpperInvariant() + " · loading current session", 8, Muted, 9); return; }
        OverlayModel m = owner.Model; OverlayCommander c = m.Current;
        if (c == null) { TextLine(g, Kind.ToUpperInvariant() + " · waiting for game", 8, Muted, 9); return; }
        if (Kind == "route") DrawRoute(g, m, c);
        if (Kind == "sample") DrawSample(g, m, c);
        if (Kind == "targets") DrawTargets(g, m, c);
        if (Kind == "radar") DrawRadar(g, m, c);
        if (editing) using (Pen pen = new Pen(Amber, 2)) g.DrawLines(pen, new[] { new Point(GripX - 10, Height - 5), new Point(GripX, Height - 15), new Point(GripX, Height - 5) });
    }
    private void DrawRadar(Graphics g, OverlayModel m, OverlayCommander c)
    {
        OverlayPosition pos = m.Position; if (pos == null) { TextLine(g, "Waiting for surface coordinates", 40, Muted); return; }
        // The disc fits below a 24 px header. A 250 px wide radar is 280 px tall by ContentHeight,
        // giving radius min(232, 232)/2 = 116 and centre y 140.
        float radius = (Math.Min(Width - 18, Height - 48)) / 2f, cx = Width / 2f, cy = 24 + radius;
        // Range is the zoom preference in metres. North-up fixes the view heading at 0; otherwise
        // the view rotates with the player's heading.
        double range = owner.Preferences.zoom, heading = owner.Preferences.northUp ? 0 : pos.heading;
        using (Pen grid = new Pen(Color.FromArgb(63,91,105))) { g.DrawEllipse(grid,cx-radius,cy-radius,2*radius,2*radius);g.DrawEllipse(grid,cx-radius/2,cy-radius/2,radius,radius);g.DrawLine(grid,cx-radius,cy,cx+radius,cy);g.DrawLine(grid,cx,cy-radius,cx,cy+radius); }
        // Converts distance and relative bearing to a point at distance/range of the radius.
        // Points beyond the range fall outside the disc, and the clip hides them.
        Func<SurfacePoint, PointF> project = point => { double distance = SurfaceMath.Distance(pos,point,pos.radius), angle = (SurfaceMath.Bearing(pos,point)-heading)*Math.PI/180; return new PointF(cx + (float)(Math.Sin(angle)*distance/range*radius), cy - (float)(Math.Cos(angle)*distance/range*radius)); };
        var saved = g.Save(); g.SetClip(new RectangleF(cx - radius, cy - radius, 2 * radius, 2 * radius));
        var trail = c.trail.Where(p => p.address == pos.address && p.body == pos.body).Select(project).ToArray();
        if (trail.Length > 1) using (Pen line = new Pen(Color.FromArgb(78,120,134))) g.DrawLines(line, trail);
        // Rings show each bio marker's minimum spacing. Active markers turn green once the player
        // is at least that far away and amber before that; inactive markers are grey.
        foreach (SurfacePoint marker in m.BioMarkers())
        {
            double minimumRadius = m.BioMinimum(marker);
            if (minimumRadius <= 0) continue;
            PointF p = project(marker);
            float ring = (float)(minimumRadius / range * radius);
            using (Pen minimum = new Pen(m.ActiveBioMarker(marker) ? SurfaceMath.Distance(pos, marker, pos.radius) >= minimumRadius ? Color.LightGreen : Amber : Color.FromArgb(155,163,168),1.25f))
                g.DrawEllipse(minimum, p.X - ring, p.Y - ring, ring * 2, ring * 2);
        }
        var sample = c.sample;
        // Shows the points of the in-progress sample on this body with their spacing rings. The
        // index also counts skipped null points, so labels keep their list positions.
        if (sample != null && sample.address == pos.address && sample.body == pos.body && sample.count < 3)
        {
            int index = 0;
            foreach (var point in sample.points)
            {
                index++; if (point == null || sample.minimum <= 0) continue;
                PointF p = project(point); float ring = (float)(sample.minimum / range * radius);
                using (Pen minimum = new Pen(SurfaceMath.Distance(pos,point,pos.radius) >= sample.minimum ? Color.LightGreen : Amber,2)) g.DrawEllipse(minimum,p.X-ring,p.Y-ring,ring*2,ring*2);
                using (SolidBrush brush = new SolidBrush(Cyan)) g.DrawString(index.ToString(),Font,brush,p);
            }
        }
        // Vehicles are always included. Pins are included when pending, when the filter is "all",
        // or when their kind matches the filter.
        var markers = new List<SurfacePoint>();
        markers.AddRange(m.VehicleMarkers());
        markers.AddRange(c.pins.Where(p => p.pending || owner.Preferences.pinFilter == "all" || p.kind == owner.Preferences.pinFilter));
        var labelBoxes = new List<RectangleF>();
        foreach (var marker in markers.Where(p => (p.address == pos.address && p.body == pos.body)))
        {
            { PointF p = project(marker);
              bool vehicle = marker.kind == "ship" || marker.kind == "srv";
              // Out-of-range pins are dropped. Ships and SRVs are pinned 12 px inside the rim with
              // a direction arrow, and their label gains the distance in km.
              bool offscreen = SurfaceMath.Distance(pos, marker, pos.radius) > range;
              if (offscreen)
              {
                  if (!vehicle) continue;
                  double angle = (SurfaceMath.Bearing(pos, marker) - heading) * Math.PI / 180;
                  p = new PointF(cx + (float)Math.Sin(angle) * (radius - 12), cy - (float)Math.Cos(angle) * (radius - 12));
                  DrawCompass(g, angle * 180 / Math.PI, p.X, p.Y, marker.kind == "ship" ? Color.White : Amber);
              }
              // Label boxes are clamped inside the disc's square. A label that would overlap an
              // earlier one is skipped, so markers earlier in the list keep their labels.
              using (SolidBrush brush = new SolidBrush(marker.kind == "ship" ? Color.White : marker.kind == "srv" ? Amber : Cyan)) { g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6); float width = vehicle ? 120 : 90; RectangleF labelBox = new RectangleF(Math.Max(cx - radius + 5, Math.Min(cx + radius - width - 5, p.X + 5)), Math.Max(cy - radius + 5, Math.Min(cy + radius - 30, p.Y - 9)), width, 28);
                if (!labelBoxes.Any(r => r.IntersectsWith(labelBox))) { using (Font small = new Font("Segoe UI",8f)) g.DrawString(marker.label+(offscreen?" · "+N(SurfaceMath.Distance(pos,marker,pos.radius)/1000)+" km":""),small,brush,labelBox); labelBoxes.Add(labelBox); } }}
        }
        // Removes the disc clip so the player arrow and bookmark rim arrows draw over everything.
        g.Restore(saved);
        // The player arrow rotates by heading minus view heading, so it always points up in
        // heading-up mode.
        using (SolidBrush brush = new SolidBrush(Color.White)) { double angle = (pos.heading - heading) * Math.PI / 180; GraphicsState player = g.Save(); g.TranslateTransform(cx,cy); g.RotateTransform((float)(angle*180/Math.PI)); g.FillPolygon(brush,new[]{new PointF(0,-9),new PointF(-6,7),new PointF(0,3),new PointF(6,7)}); g.Restore(player); }
        foreach (SurfacePoint pin in m.BioBookmarks())
        {
            double angle = (SurfaceMath.Bearing(pos, pin) - heading) * Math.PI / 180;
            float x = cx + (float)Math.Sin(angle) * (radius - 9), y = cy - (float)Math.Cos(angle) * (radius - 9);
            DrawCompass(g, angle * 180 / Math.PI, x, y, Amber);
        }
        TextLine(g, (owner.Preferences.northUp ? "North up" : "Heading up") + " · " + N(range) + " m · " + N(pos.heading) + "°", 4, Cyan, 9);
        // The footer target is the first bookmark, else the tracked pin on this body, else the
        // closest marker on this body that has no species or is pending.
        SurfacePoint nearest = m.BioBookmarks().FirstOrDefault() ?? markers.FirstOrDefault(p => p.id == c.trackedPin && p.address == pos.address && p.body == pos.body) ?? markers.Where(p => p.address == pos.address && p.body == pos.body && (p.species.Length == 0 || p.pending)).OrderBy(p => SurfaceMath.Distance(pos, p, pos.radius)).FirstOrDefault();
        // A sample notice from the model takes priority over the nearest-marker readout.
        string note = m.RadarSampleNotice(range); TextLine(g,note.Length>0?note:nearest==null?"Observed positions · no terrain":nearest.label+" · "+N(SurfaceMath.Distance(pos,nearest,pos.radius))+" m · "+N(SurfaceMath.Bearing(pos,nearest))+"°",Height-21,Amber,8);
    }
}
