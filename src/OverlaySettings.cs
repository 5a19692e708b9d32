/*
 * Builds a dark-themed settings window for the game overlays. It has a header toggle, six sections
 * picked from a left-hand column, and a footer with a status line, an arrange toggle and a Done
 * button. Each section is a hidden scrolling page filled with card panels by its Build method, and
 * SelectSection shows one page at a time. Check, Choice and Number controls write straight into
 * owner.Preferences through a delegate run by Changed, which saves and reports the result in the
 * footer. The notebook section instead edits the current commander's pins and calls owner.Save
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal sealed class OverlaySettings : Form {
  /// <summary>
  /// Every read and write goes through this object: preferences, the model, saving, speech, the
  /// last error text and arrange mode.
  /// </summary>
  private readonly ExplorerOverlays owner;
  private readonly Label message = new Label();
  private readonly Panel content = new Panel();
  /// <summary>
  /// Keyed by the six section names created in the constructor. Block and SelectSection index this
  /// dictionary directly, so any other key throws.
  /// </summary>
  private readonly Dictionary<string, FlowLayoutPanel> pages = new Dictionary<string, FlowLayoutPanel>();
  /// <summary>
  /// Holds the same keys as pages, so SelectSection can restyle the button that matches the visible
  /// page.
  /// </summary>
  private readonly Dictionary<string, Button> navigation = new Dictionary<string, Button>();
  /// <summary>
  /// Rows are added in the same order as the current commander's pins, so a row index is also a
  /// pins index. SelectedMarker relies on this.
  /// </summary>
  private readonly ListBox markers = new ListBox();
  private readonly TextBox note = new TextBox();
  private readonly ComboBox kind = new ComboBox();
  /// <summary>
  /// Holds the three per-cue checkboxes. Their Enabled state follows the master spoken-cues
  /// preference.
  /// </summary>
  private readonly List<CheckBox> audioChoices = new List<CheckBox>();
  /// <summary>
  /// A field, not a local, because ToggleArrange restyles it every time arrange mode flips.
  /// </summary>
  private readonly Button arrange = new Button();
  private static readonly Color Ink = Color.FromArgb(10, 17, 25);
  private static readonly Color Card = Color.FromArgb(17, 29, 40);
  private static readonly Color Muted = Color.FromArgb(155, 178, 194);
  private static readonly Color Gold = Color.FromArgb(255, 153, 48);
  private static readonly Color Line = Color.FromArgb(49, 69, 85);

  internal OverlaySettings(ExplorerOverlays manager) {
    owner = manager;
    Text = "Field Atlas · Overlay settings";
    ClientSize = new Size(940, 660);
    MinimumSize = new Size(850, 680);
    // Layout sizes below are written for 96 DPI. Dpi scaling enlarges them proportionally on
    // higher-DPI screens.
    AutoScaleDimensions = new SizeF(96f, 96f);
    AutoScaleMode = AutoScaleMode.Dpi;
    StartPosition = FormStartPosition.CenterParent;
    MinimizeBox = false;
    BackColor = Ink;
    ForeColor = Color.FromArgb(226, 236, 243);
    Font = new Font("Segoe UI", 10f);
    var frame = new TableLayoutPanel {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 3,
      Margin = Padding.Empty
    };
    // Three rows: a fixed 64 px header, a body that takes all remaining height, and a fixed 60 px
    // footer.
    frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
    frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
    Controls.Add(frame);

    var header = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
    frame.Controls.Add(header, 0, 0);
    TextAt(header, "OVERLAY SETTINGS", 20, 8, 490, 26, true, Gold, 15f);
    TextAt(header, "Make your cockpit feel like yours.", 20, 35, 500, 22, false, Muted);
    // Built with Check like every other toggle, so flipping it saves through Changed. It is
    // anchored right so it stays in the header's right corner as the window widens.
    var enabled = Check(header, "Enable game overlays", "overlay-enabled", 660, 18, 250, owner.Preferences.enabled,
      delegate(bool v) { owner.Preferences.enabled = v; });
    enabled.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    var body = new TableLayoutPanel {
      Dock = DockStyle.Fill,
      ColumnCount = 2,
      RowCount = 1,
      Margin = Padding.Empty
    };
    // The navigation column stays 185 px wide. The content column takes the rest.
    body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
    body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    frame.Controls.Add(body, 0, 1);
    var navigationHost = new FlowLayoutPanel {
      Dock = DockStyle.Fill,
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      Padding = new Padding(12, 4, 12, 0),
      Margin = Padding.Empty
    };
    body.Controls.Add(navigationHost, 0, 0);
    content.Dock = DockStyle.Fill;
    content.Margin = new Padding(4, 0, 16, 0);
    body.Controls.Add(content, 1, 0);
    // Each name becomes both a page key and a navigation button. The Build methods and
    // SelectSection use these exact strings.
    foreach (var name in new [] {
        "Panels", "Appearance & layout", "Guidance", "Audio", "Shortcuts", "Surface notebook" }) {
      // Each click delegate captures its own copy of the name, so every button selects its own
      // section.
      string selected = name;
      var page = new FlowLayoutPanel {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(0, 4, 0, 4),
        Margin = Padding.Empty,
        Visible = false,
        Name = name
      };
      // Re-fits the blocks whenever the page's client area changes, for example on resize or when
      // the vertical scrollbar appears. This keeps the cards as wide as the page.
      page.ClientSizeChanged += delegate { Fit(page); };
      pages[name] = page;
      content.Controls.Add(page);
      var button = MakeButton(name, delegate { SelectSection(selected); });
      button.Name = "nav-" + name;
      button.Size = new Size(161, 40);
      button.Margin = new Padding(0, 0, 0, 6);
      button.TextAlign = ContentAlignment.MiddleLeft;
      button.Padding = new Padding(10, 0, 0, 0);
      button.Font = new Font(Font.FontFamily, 9.5f);
      navigation[name] = button;
      navigationHost.Controls.Add(button);
    }
    // Must run after the loop, because Block looks up pages by name. The blocks stack top-down in
    // the order each Build method adds them.
    BuildPanels();
    BuildAppearance();
    BuildGuidance();
    BuildAudio();
    BuildShortcuts();
    BuildNotebook();
    var footer = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
    frame.Controls.Add(footer, 0, 2);
    message.SetBounds(20, 10, 520, 42);
    message.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    message.ForeColor = Muted;
    // A pre-existing owner error is shown only if its text mentions settings. Otherwise the footer
    // starts with the default reassurance text.
    message.Text = owner.Error.Contains("settings")
      ? owner.Error : "Changes save automatically. Existing preferences are kept.";
    message.AccessibleName = "Overlay settings status";
    footer.Controls.Add(message);
    StyleButton(arrange);
    arrange.Text = "Preview / arrange";
    arrange.Name = "arrange-overlays";
    arrange.SetBounds(564, 10, 200, 38);
    arrange.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    arrange.Click += delegate { ToggleArrange(); };
    footer.Controls.Add(arrange);
    var done = MakeButton("Done", Close);
    done.SetBounds(780, 10, 136, 38);
    done.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    done.BackColor = Gold;
    done.ForeColor = Ink;
    // Paired with CancelButton below, so Escape closes the window just like clicking Done.
    done.DialogResult = DialogResult.Cancel;
    footer.Controls.Add(done);
    CancelButton = done;
    // However the window closes, arrange mode is turned off, so panels do not stay in preview.
    FormClosed += delegate { owner.SetArrange(false); };
    SelectSection("Panels");
  }

  /// <summary>
  /// Shows exactly one page and gives its navigation button the gold highlight. All other buttons
  /// return to ink with no visible border. An unknown section name throws at the pages lookup.
  /// </summary>
  internal void SelectSection(string section) {
    foreach (var page in pages) page.Value.Visible = page.Key == section;
    foreach (var navigationButton in navigation) {
      navigationButton.Value.BackColor = navigationButton.Key == section
        ? Color.FromArgb(48, 39, 28) : Ink;
      navigationButton.Value.ForeColor = navigationButton.Key == section ? Gold : Muted;
      navigationButton.Value.FlatAppearance.BorderColor = navigationButton.Key == section
        ? Gold : Ink;
    }
    pages[section].BringToFront();
    // Fits the page immediately, because a page that was hidden may not have received size
    // changes.
    Fit(pages[section]);
    // The marker list is rebuilt each time the notebook is shown, so pins saved elsewhere (for
    // example by the waypoint shortcut) appear.
    if (section == "Surface notebook") RefreshMarkers();
  }

  /// <summary>
  /// Sets every block to the page's inner width, never below 1 px. For example, a 700 px client
  /// width with the pages' zero horizontal padding gives 700 px blocks, or less when the scrollbar
  /// takes space.
  /// </summary>
  private static void Fit(FlowLayoutPanel page) {
    foreach (Control block in page.Controls)
      block.Width = Math.Max(1, page.ClientSize.Width - page.Padding.Horizontal);
    page.PerformLayout();
  }

  /// <summary>
  /// Creates a card at a placeholder width of 680 px. Fit later replaces that width with the page's
  /// actual inner width.
  /// </summary>
  private Panel Block(string section, int height) {
    var panel = new Panel {
      Width = 680,
      Height = height,
      BackColor = Card,
      Margin = new Padding(0, 0, 0, 8),
      Padding = new Padding(16)
    };
    pages[section].Controls.Add(panel);
    return panel;
  }

  /// <summary>
  /// The intro reuses a block but paints it ink, so it reads as a page heading rather than a card.
  /// </summary>
  private void Intro(string section, string title, string description) {
    var intro = Block(section, 56);
    intro.BackColor = Ink;
    TextAt(intro, title, 0, 0, 650, 25, true, null, 15f);
    TextAt(intro, description, 0, 27, 650, 28, false, Muted, 9f);
  }

  /// <summary>
  /// A null color falls back to the form's foreground. Mnemonics are off so an ampersand in text
  /// such as "Appearance &amp; layout" is drawn literally.
  /// </summary>
  private Label TextAt(Control parent, string text, int x, int y, int w, int h,
      bool bold = false, Color? color = null, float size = 10f) {
    var label = new Label {
      Text = text,
      UseMnemonic = false,
      ForeColor = color ?? ForeColor,
      Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular),
      Anchor = AnchorStyles.Top | AnchorStyles.Left
    };
    // A label also anchors right, and so stretches or slides as its card widens, in three cases:
    // it is at least 590 px wide, it starts at x ≥ 200, or it is exactly 395 px wide (the width
    // used for the panel visibility hints).
    if (w >= 590 || x >= 200 || w == 395) label.Anchor |= AnchorStyles.Right;
    label.SetBounds(x, y, w, h);
    parent.Controls.Add(label);
    return label;
  }

  /// <summary>
  /// Applies the change, then saves all preferences. The message color doubles as the success flag:
  /// Muted means the save worked, Gold means it failed, and the text is chosen from that color.
  /// </summary>
  private void Changed(Action change) {
    change();
    message.ForeColor = owner.SavePreferences() ? Muted : Gold;
    message.Text = message.ForeColor == Gold
      ? "Could not save settings. Check folder access and try again."
      : "Saved. Your changes apply immediately.";
  }

  /// <summary>
  /// Checked is set in the initializer before the handler is attached, so building the form does
  /// not trigger a save. Wide boxes, or boxes starting at x ≥ 200, stretch with the card.
  /// </summary>
  private CheckBox Check(Control parent, string text, string name, int x, int y, int width,
      bool value, Action<bool> change) {
    var box = new CheckBox { Text = text, UseMnemonic = false, Name = name,
      AccessibleName = text, Checked = value, AutoSize = false, FlatStyle = FlatStyle.Flat };
    box.SetBounds(x, y, width, 28);
    if (width >= 500 || x >= 200) box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    box.CheckedChanged += delegate { Changed(delegate { change(box.Checked); }); };
    parent.Controls.Add(box);
    return box;
  }

  private static void StyleButton(Button b) {
    b.FlatStyle = FlatStyle.Flat;
    b.BackColor = Card;
    b.ForeColor = Color.FromArgb(226, 236, 243);
    b.FlatAppearance.BorderColor = Line;
    b.Cursor = Cursors.Hand;
  }

  private Button MakeButton(string text, Action click) {
    var button = new Button { Text = text, UseMnemonic = false, AccessibleName = text };
    StyleButton(button);
    button.Click += delegate { click(); };
    return button;
  }

  private Button ButtonAt(Control parent, string text, string name, int x, int y,
      int width, Action click) {
    var b = MakeButton(text, click);
    b.Name = name;
    b.SetBounds(x, y, width, 36);
    parent.Controls.Add(b);
    return b;
  }

  /// <summary>
  /// Values and labels are parallel arrays: the box shows labels but hands the matching value to
  /// change. A stored value not found in values gives SelectedIndex -1, so the box shows no
  /// selection; that change happens before the handler is attached and does not save.
  /// </summary>
  private ComboBox Choice(Control parent, string title, string name, int x, int y,
      int width, string[] values, string[] labels, string value, Action<string> change) {
    var label = TextAt(parent, title, x, y, width, 24);
    label.Anchor = AnchorStyles.Top | AnchorStyles.Left;
    var box = new ComboBox {
      DropDownStyle = ComboBoxStyle.DropDownList, Name = name,
      AccessibleName = title, BackColor = Ink, ForeColor = ForeColor, FlatStyle = FlatStyle.Flat
    };
    box.SetBounds(x, y + 28, width, 30);
    // Boxes starting at x ≥ 400 stick to the right edge. Those between 200 and 399 stretch. Those
    // further left keep the default left anchor.
    if (x >= 400) {
      label.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      box.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    } else if (x >= 200) {
      label.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    }
    box.Items.AddRange(labels);
    box.SelectedIndex = Array.IndexOf(values, value);
    box.SelectedIndexChanged += delegate {
      if (box.SelectedIndex >= 0) Changed(delegate { change(values[box.SelectedIndex]); });
    };
    box.DrawMode = DrawMode.OwnerDrawFixed;
    // Owner drawing paints items with the dark palette. The highlighted item gets the card color,
    // and calls with index -1 (the empty edit area) are skipped.
    box.DrawItem += delegate(object sender, DrawItemEventArgs e) {
      if (e.Index < 0) return;
      using (SolidBrush brush = new SolidBrush((e.State & DrawItemState.Selected) != 0
          ? Card : Ink)) e.Graphics.FillRectangle(brush, e.Bounds);
      TextRenderer.DrawText(e.Graphics, box.Items[e.Index].ToString(), box.Font, e.Bounds,
        ForeColor, TextFormatFlags.VerticalCenter);
      e.DrawFocusRectangle();
    };
    parent.Controls.Add(box);
    return box;
  }

  /// <summary>
  /// The stored value is clamped into range before display. For example, an opacity of 0.1 shows
  /// 10, which is clamped up to 25. The clamped value is not written back until the user changes
  /// it, since the handler is attached afterwards.
  /// </summary>
  private NumericUpDown Number(Control parent, string title, string name, int x, int y,
      int width, decimal minimum, decimal maximum, decimal value, Action<decimal> change) {
    TextAt(parent, title, x, y, width, 24);
    var n = new NumericUpDown {
      Minimum = minimum, Maximum = maximum,
      Value = Math.Max(minimum, Math.Min(maximum, value)), Name = name,
      AccessibleName = title, BackColor = Ink, ForeColor = ForeColor
    };
    n.SetBounds(x, y + 28, width, 30);
    n.ValueChanged += delegate { Changed(delegate { change(n.Value); }); };
    parent.Controls.Add(n);
    return n;
  }

  private void BuildPanels() {
    Intro("Panels", "Choose your panels", "Choose when each panel appears. Overlays hide when Elite closes.");
    // keys, names and automatic are parallel arrays indexed by i. The key is used for the
    // dictionary lookups and control names.
    string[] keys = { "route", "sample", "targets", "radar" };
    string[] names = { "Route & arrival", "Sampling assistant", "Survey targets", "Surface radar" };
    string[] automatic = {
      "In your ship: route, arrival information and departure reminders.",
      "On foot: sampling progress, biology bookmarks and survey guidance.",
      "In your ship, with bodies left to map or sample.",
      "On a planet: below 5 km in ship, or 10 km in SRV / on foot."
    };
    for (int i = 0; i < keys.Length; i++) {
      var key = keys[i];
      var block = Block("Panels", 82);
      bool displayed;
      // A key missing from either dictionary reads as false: the panel starts unchecked and
      // visibility starts on Automatic.
      owner.Preferences.panels.TryGetValue(key, out displayed);
      bool always;
      owner.Preferences.alwaysVisible.TryGetValue(key, out always);
      var visibility = Choice(block, "Visibility", "visibility-" + key, 440, 12, 205,
        new [] { "auto", "always" }, new [] { "Automatic", "Always in game" },
        always ? "always" : "auto",
        delegate(string v) { owner.Preferences.alwaysVisible[key] = v == "always"; });
      visibility.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      // The visibility choice only matters for a displayed panel, so it is disabled whenever the
      // panel's checkbox is off. The checkbox delegate keeps this in step.
      visibility.Enabled = displayed;
      Check(block, names[i], "panel-" + key, 16, 6, 300, displayed,
        delegate(bool value) { owner.Preferences.panels[key] = value; visibility.Enabled = value; });
      string automaticText = automatic[i];
      string alwaysText = "Visible during live play, with valid game status.";
      var hint = TextAt(block, always ? alwaysText : automaticText, 16, 37, 395, 44, false, Muted, 9f);
      hint.Name = "visibility-hint-" + key;
      // A second handler on the same box swaps the hint text. Index 1 is "always", matching the
      // order of the values array.
      visibility.SelectedIndexChanged += delegate { hint.Text = visibility.SelectedIndex == 1
          ? alwaysText : automaticText; };
    }
    var layout = Block("Panels", 68);
    Check(layout, "Keep overlays visible when Elite loses focus", "overlay-background-visible", 16, 4, 620,
      owner.Preferences.keepVisibleWhenUnfocused,
      delegate(bool value) { owner.Preferences.keepVisibleWhenUnfocused = value; });
    TextAt(layout, "Use another monitor while Elite runs. Normal panel rules still apply; overlays stay click-through.",
      16, 33, 620, 30, false, Muted, 9f);
  }

  private void BuildAppearance() {
    Intro("Appearance & layout", "Appearance & layout",
      "Tune the look, then preview the panels in their actual positions.");
    var appearance = Block("Appearance & layout", 126);
    // Opacity is stored as a fraction and shown as a percentage. For example, 0.85 shows 85, and
    // entering 40 stores 0.4.
    Number(appearance, "Panel opacity (%)", "overlay-opacity", 16, 14, 200, 25m, 100m,
      (decimal)(owner.Preferences.opacity * 100.0),
      delegate(decimal value) { owner.Preferences.opacity = (double)value / 100.0; });
    Choice(appearance, "Route display", "route-style", 250, 14, 385,
      new [] { "Whole journey bars", "Star class letters" },
      new [] { "Whole journey bars", "Star class letters" }, owner.Preferences.routeStyle,
      delegate(string value) { owner.Preferences.routeStyle = value; });
    TextAt(appearance, "Journey bars: tall = scoopable, short = non-scoopable. Cyan = next jump; blue = extended range. Unknown distances use equal spacing.",
      16, 78, 620, 40, false, Muted, 9f);
    var radar = Block("Appearance & layout", 108);
    // The stored zoom is the radar range in metres, limited here to 100–20000.
    Number(radar, "Radar range (metres)", "radar-range", 16, 14, 200, 100m, 20000m,
      (decimal)owner.Preferences.zoom,
      delegate(decimal value) { owner.Preferences.zoom = (double)value; });
    Check(radar, "Keep north at the top", "north-up", 250, 43, 370, owner.Preferences.northUp,
      delegate(bool value) { owner.Preferences.northUp = value; });
    TextAt(radar, "With north-up off, the radar rotates with your heading.", 16, 78, 620, 24, false, Muted, 9f);
    var layout = Block("Appearance & layout", 140);
    TextAt(layout, "Position & size", 16, 12, 620, 27, true);
    TextAt(layout, "Preview all four panels. Drag to move; use the lower-right grip to resize. Height fits the content. Finish arranging to restore normal visibility.",
      16, 40, 620, 42, false, Muted, 9f);
    // Asks for confirmation first. Only an OK reply resets the layout and updates the footer
    // message.
    ButtonAt(layout, "Reset positions & sizes…", "reset-layout", 16, 92, 270, delegate {
      if (MessageBox.Show(this, "Reset all four panels to their default positions and widths? Your other settings and saved markers will be kept.",
          "Reset overlay layout", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) {
        owner.ResetLayout();
        message.Text = "Panel positions and sizes reset. Other preferences and markers kept.";
      }
    });
  }

  private void BuildGuidance() {
    Intro("Guidance", "Guidance", "Set what matters on this trip, and how the survey guides your next stop.");
    var goal = Block("Guidance", 118);
    Choice(goal, "Exploration goal", "exploration-goal", 16, 14, 290,
      new [] { "balanced", "credits", "discoveries", "region", "quick" },
      new [] { "Balanced exploration", "Maximise credits", "New discoveries",
        "Regional completion", "Quick stops" }, owner.Preferences.goal,
      delegate(string v) { owner.Preferences.goal = v; });
    Choice(goal, "Survey target order", "target-order", 330, 14, 305,
      new [] { "priority", "scan" }, new [] { "Recommended priority", "FSS scan order" },
      owner.Preferences.order, delegate(string v) { owner.Preferences.order = v; });
    TextAt(goal, "The goal guides recommendations. FSS order follows discovery order. Server guidance updates on the next check.",
      16, 78, 620, 34, false, Muted, 9f);
    var jump = Block("Guidance", 108);
    Check(jump, "Show EDSM jump & arrival information", "arrival-info", 16, 12, 620,
      owner.Preferences.arrivalInfo, delegate(bool value) { owner.Preferences.arrivalInfo = value; });
    TextAt(jump, "Adds community discovery dates and traffic. Missing information stays unknown.",
      16, 40, 620, 30, false, Muted, 9f);
    Check(jump, "Remind me about unfinished work before departure", "departure-reminders",
      16, 74, 620, owner.Preferences.reminders,
      delegate(bool value) { owner.Preferences.reminders = value; });
    var stock = Block("Guidance", 88);
    // Shown with no decimal places, so the cast to int stores the whole number picked.
    Number(stock, "Material stock target", "material-target", 16, 14, 250, 0m, 300m,
      owner.Preferences.materialTarget,
      delegate(decimal value) { owner.Preferences.materialTarget = (int)value; });
    TextAt(stock, "The raw-material stock level used by the surface panel’s supply guidance.",
      295, 35, 335, 44, false, Muted, 9f);
    // The summary is built once, from the commander current when the window opens, and is omitted
    // when there is none. It is not refreshed while the window stays open.
    var current = owner.Model.Current;
    if (current != null) {
      // Seconds are converted to hours. For example, 7200 s of combined travel, scan and surface
      // time gives 2 h, and 10,000,000 CR collected gives "5,000,000 estimated CR/h".
      double hours = (current.travelSeconds + current.scanSeconds + current.surfaceSeconds) / 3600.0;
      // Below 0.05 h (3 minutes) the rate would swing wildly, so a placeholder is shown. The
      // negated comparison also catches NaN.
      string rate = !(hours >= 0.05) ? "Earnings rate warming up"
        : ((current.collectedBio + current.collectedExploration) / hours)
          .ToString("N0") + " estimated CR/h";
      var summary = Block("Guidance", 84);
      TextAt(summary, "Tracked exploration", 16, 12, 620, 26, true);
      TextAt(summary, current.samplesCompleted + " sample sets · " +
        Math.Round(current.travelSeconds / 60.0) + " travel / " +
        Math.Round(current.scanSeconds / 60.0) + " scan / " +
        Math.Round(current.surfaceSeconds / 60.0) + " surface minutes\n" + rate +
        ". Based on this client’s recorded activity.", 16, 39, 620, 40, false, Muted, 9f);
    }
  }

  private void BuildAudio() {
    Intro("Audio", "Audio cues", "Optional spoken guidance while you fly. Your cue choices are remembered when audio is off.");
    var block = Block("Audio", 130);
    // The true flag is passed to owner.Speak with the phrase. When the owner refuses, its error
    // text is shown if it has one, otherwise a generic speech message.
    ButtonAt(block, "Test voice", "voice-test", 16, 82, 140, delegate {
      bool accepted = owner.Speak("Field Atlas voice test.", true);
      if (!accepted) MessageBox.Show(this, owner.Error.Length > 0 ? owner.Error
          : "Windows speech is unavailable. Check your installed voice and audio output.",
          "Field Atlas voice");
    });
    // Turning cues on or off enables or disables the individual cue boxes and stops any speech in
    // progress.
    Check(block, "Enable spoken cues", "voice-enabled", 16, 14, 620, owner.Preferences.voice,
      delegate(bool value) {
        owner.Preferences.voice = value;
        foreach (var choice in audioChoices) choice.Enabled = value;
        owner.StopSpeech();
      });
    TextAt(block, "Uses your Windows speech voice. Cues play only while the game and overlays are active.",
      16, 43, 620, 30, false, Muted, 9f);
    var choices = Block("Audio", 204);
    audioChoices.Add(Check(choices, "Sampling clearance", "voice-sampling", 16, 14, 620, owner.Preferences.samplingVoice,
      delegate(bool value) { owner.Preferences.samplingVoice = value; }));
    TextAt(choices, "Announce when you leave the sample exclusion circles.", 38, 40, 590,
      24, false, Muted, 9f);
    audioChoices.Add(Check(choices, "Departure reminders", "voice-departure", 16, 76, 620, owner.Preferences.departureVoice,
      delegate(bool value) { owner.Preferences.departureVoice = value; }));
    TextAt(choices, "Requires Departure reminders in Guidance to be enabled.", 38, 104,
      590, 24, false, Muted, 9f);
    audioChoices.Add(Check(choices, "Next route destination", "voice-route", 16, 140, 620, owner.Preferences.routeVoice,
      delegate(bool value) { owner.Preferences.routeVoice = value; }));
    TextAt(choices, "Announce a change to the next plotted destination.", 38, 168, 590,
      24, false, Muted, 9f);
    // Sets the starting enabled state, because the master checkbox's handler only runs when it
    // changes.
    foreach (var choice in audioChoices) choice.Enabled = owner.Preferences.voice;
  }

  private void BuildShortcuts() {
    Intro("Shortcuts", "Keyboard shortcuts",
      "These fixed shortcuts work while Elite Dangerous is focused, or while you arrange panels.");
    var block = Block("Shortcuts", 242);
    string[] keys = { "O", "P", "D", "N", "G" };
    string[] actions = {
      "Show / hide enabled overlays", "Save a waypoint at your surface position",
      "Dismiss the current reminder", "Select the next survey target",
      "Cycle the exploration goal" };
    // Each shortcut takes a 44 px row. The key label sits in the left column and its action in a
    // stretching right column.
    for (int i = 0; i < keys.Length; i++) {
      TextAt(block, "Ctrl + Alt + " + keys[i], 16, 14 + i * 44, 165, 28, true, Gold);
      TextAt(block, actions[i], 205, 14 + i * 44, 420, 40);
    }
    var conflict = Block("Shortcuts", 76);
    TextAt(conflict, "Waypoints need a fresh surface position; target selection needs available targets. If another app has claimed a shortcut, close that app or change its binding, then restart the client.",
      16, 12, 620, 54, false, Muted, 9f);
  }

  private void BuildNotebook() {
    Intro("Surface notebook", "Surface notebook",
      "Keep a landing spot, biology patch or waypoint for the current commander.");
    var entry = Block("Surface notebook", 116);
    TextAt(entry, "Marker name", 16, 10, 380, 24);
    note.Name = "marker-note";
    note.AccessibleName = "Surface marker name";
    note.MaxLength = 80;
    note.SetBounds(16, 39, 385, 29);
    note.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    note.BackColor = Ink;
    note.ForeColor = ForeColor;
    entry.Controls.Add(note);
    TextAt(entry, "Kind", 420, 10, 215, 24).Anchor = AnchorStyles.Top | AnchorStyles.Right;
    kind.Name = "marker-kind";
    kind.AccessibleName = "Marker kind";
    kind.DropDownStyle = ComboBoxStyle.DropDownList;
    kind.SetBounds(420, 39, 215, 29);
    kind.Anchor = AnchorStyles.Top | AnchorStyles.Right;
    kind.Items.AddRange(new object[] { "note", "bio", "geo", "materials", "landing" });
    kind.SelectedIndex = 0;
    entry.Controls.Add(kind);
    // An empty or blank name falls back to "Waypoint". A false result from Pin means no fresh
    // surface position, so nothing is saved and the footer explains why.
    ButtonAt(entry, "Save current position", "save-marker", 16, 74, 240, delegate {
      if (owner.Model.Pin(note.Text.Trim().Length > 0 ? note.Text.Trim() : "Waypoint", kind.Text)) {
        owner.Save();
        RefreshMarkers();
        message.Text = "Marker saved at your current surface position.";
      } else {
        message.Text = "A fresh surface position is needed. Enter the game on a planet first.";
      }
    });
    var list = Block("Surface notebook", 204);
    TextAt(list, "Saved markers", 16, 10, 620, 26, true);
    markers.Name = "saved-markers";
    markers.AccessibleName = "Saved surface markers";
    markers.SetBounds(16, 42, 620, 104);
    markers.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    markers.BackColor = Ink;
    markers.ForeColor = ForeColor;
    list.Controls.Add(markers);
    // Selecting a marker copies its name into the name box, ready for Rename selected.
    markers.SelectedIndexChanged += delegate {
      SurfacePoint selected = SelectedMarker();
      if (selected != null) note.Text = selected.label;
    };
    ButtonAt(list, "Navigate to marker", "navigate-marker", 16, 158, 230, delegate {
      SurfacePoint selected = SelectedMarker();
      if (selected == null) { message.Text = "Select a saved marker first."; return; }
      // SelectedMarker returned a pin, so Current was non-null at that moment. The pin's id
      // becomes the radar's tracked target and is saved.
      owner.Model.Current.trackedPin = selected.id;
      owner.Save();
      message.Text = "Radar bearing follows this marker when you are on its body.";
    });
    ButtonAt(list, "Rename selected", "rename-marker", 265, 158, 230, delegate {
      SurfacePoint selected = SelectedMarker();
      if (selected == null || note.Text.Trim().Length == 0) {
        message.Text = "Select a marker and enter its new name above."; return;
      }
      // Renames the pin object in place, then saves and rebuilds the list so the new name shows.
      selected.label = note.Text.Trim();
      owner.Save();
      RefreshMarkers();
      message.Text = "Marker renamed.";
    });
    var filter = Block("Surface notebook", 80);
    Choice(filter, "Show these markers on the radar", "radar-markers", 16, 12, 360,
      new [] { "all", "note", "bio", "geo", "materials", "landing" },
      new [] { "All marker kinds", "Notes", "Biology", "Geology", "Materials",
        "Landing spots" }, owner.Preferences.pinFilter,
      delegate(string value) { owner.Preferences.pinFilter = value; });
    RefreshMarkers();
  }

  /// <summary>
  /// Returns null when there is no commander or no selection. It also returns null when the list
  /// index is beyond the current pins, which can happen if the pins changed since the last refresh.
  /// </summary>
  private SurfacePoint SelectedMarker() {
    OverlayCommander commander = owner.Model.Current;
    if (commander == null || markers.SelectedIndex < 0 || markers.SelectedIndex >= commander.pins.Count) return null;
    return commander.pins[markers.SelectedIndex];
  }

  /// <summary>
  /// Rebuilds the rows from the current pins and restores the previous selection by position only.
  /// The restored row may therefore be a different pin, and restoring it fires the selection
  /// handler, which refills the name box.
  /// </summary>
  private void RefreshMarkers() {
    int selected = markers.SelectedIndex;
    markers.Items.Clear();
    OverlayCommander commander = owner.Model.Current;
    if (commander != null)
      foreach (SurfacePoint pin in commander.pins) markers.Items.Add(pin.body + " · " + pin.kind + " · " + pin.label);
    if (selected >= 0 && selected < markers.Items.Count) markers.SelectedIndex = selected;
  }

  /// <summary>
  /// Flips arrange mode on the owner, then reads owner.Arrange back to restyle the button and
  /// footer. The UI therefore shows whatever state the owner actually ended up in.
  /// </summary>
  internal void ToggleArrange() {
    owner.SetArrange(!owner.Arrange);
    arrange.Text = owner.Arrange ? "Finish arranging" : "Preview / arrange";
    arrange.BackColor = owner.Arrange ? Gold : Card;
    arrange.ForeColor = owner.Arrange ? Ink : ForeColor;
    message.Text = owner.Arrange
      ? "Drag panels to move; use the lower-right grip to resize. Finish to restore normal visibility."
      : "Layout saved. Normal panel visibility restored.";
  }
}
