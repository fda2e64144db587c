/*
 * Shows the plug-in's settings dialog. The constructor first writes what the current selection
 * offers into the shared static Params, then builds four tabs of labelled controls, each of which
 * starts from a Params value. Generate checks every numeric box, copies all controls back into
 * Params and constructs CurvedSurfaceEngrave with the chosen surface type and the progress bar;
 * the dialog closes with OK only if that object reports OK. Params therefore carries values in
 * both directions: into the controls when the dialog opens and out to the engraving when Generate
 * is pressed. The window position is written back to Params when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.Geom;
using CamBam.Util;

namespace CurvedSurfacePlugin
{
  /// <summary>
  /// The plug-in's dialog: fills Params from the selection, lets the user edit them and runs
  /// CurvedSurfaceEngrave on Generate.
  /// </summary>
  public class CurvedSurfaceUI : Form
  {
    /// <summary>
    /// Every box made by addNumber lands here so generate_Click can check them all before reading
    /// any; the layer name box is made with addField and is never checked.
    /// </summary>
    List<TextBox> numberFields = new List<TextBox>();
    ComboBox surfaceType, cutSection, toolType;
    TextBox x1, y1, x2, y2, width, radius, layerName;
    TextBox targetDepth, depthIncrement, stepover, stepoverFinishing, toolDiameter, accuracy;
    TextBox fromAngle, toAngle;
    CheckBox roundTrip, insideEdge, finalCutOnly, addMOP, createCode, showStats, restoreDefaults;
    ProgressBar progressBar = new ProgressBar();

    // Nothing selected: the fields keep Params' values.
    public CurvedSurfaceUI() : this(-1, null, null)
    {
    }

    /// <summary>
    /// type is the kind of selection: 0 a line, 1 a circle, 2 an arc, 3 a profile with an optional
    /// path, -1 nothing.
    /// </summary>
    public CurvedSurfaceUI(int type, object profile, object path)
    {
      // Must run before any control is created, because each control copies its Params value as it
      // is built.
      int kindType = seedParams(type, profile, path);

      Text = TextTranslation.Translate("Curved Surface Generator ") + Params.version;
      StartPosition = FormStartPosition.Manual;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      ClientSize = new Size(350, 355);

      TabControl tabs = new TabControl();
      tabs.Name = "tabs";
      tabs.SetBounds(10, 10, 330, 260);
      Controls.Add(tabs);

      TabPage page = addTab(tabs, "Geometry");
      // kindType selects the default item: 0 Half pipe for a line or nothing, 2 Half pipe, angular
      // cuts for a circle or arc, 5 Profile for a profile.
      surfaceType = addChoice(page, "surfaceType", "Surface type", kindType, "Half pipe", "Ellipse", "Half pipe, angular cuts", "Ellipse, radial cuts", "Wedge", "Profile");
      // The last run's choice stays when the selection is of the same kind.
      if (Params.seedType == type && Params.type >= 0)
      {
        // A negative Params.type means there is no earlier choice, and kindType stays selected.
        surfaceType.SelectedIndex = Params.type;
      }
      // Recorded so the next dialog can tell whether its selection is of the same kind.
      Params.seedType = type;
      // For a line these four are its end points; for a circle or arc, the centre and the point at
      // the start angle; for a profile, its first and last vertices.
      x1 = addNumber(page, "px1", "X1", Params.px1);
      y1 = addNumber(page, "py1", "Y1", Params.py1);
      x2 = addNumber(page, "px2", "X2", Params.px2);
      y2 = addNumber(page, "py2", "Y2", Params.py2);
      width = addNumber(page, "width", "Width", Params.width);
      radius = addNumber(page, "radius", "Radius", Params.radius);
      layerName = addField(page, "layerName", "Layer name", new TextBox());
      layerName.Text = Params.layerName;

      page = addTab(tabs, "Cutting");
      // For a profile, seedParams has already put the profile's lowest Z here, so the disabled box
      // shows that value.
      targetDepth = addNumber(page, "targetDepth", "Target depth", Params.targetDepth);
      // A profile gives its own depth.
      targetDepth.Enabled = type != 3;
      depthIncrement = addNumber(page, "depthIncrement", "Depth increment", Params.depthIncrement);
      stepover = addNumber(page, "stepover", "Stepover", Params.stepover);
      stepoverFinishing = addNumber(page, "stepoverFinishing", "Finishing stepover", Params.stepoverFinishing);
      toolDiameter = addNumber(page, "toolDiameter", "Tool diameter", Params.toolDiameter);
      accuracy = addNumber(page, "accuracy", "Accuracy", Params.accuracy);
      roundTrip = addCheck(page, "roundTrip", "Round trip", Params.roundTrip);

      page = addTab(tabs, "Angles");
      fromAngle = addNumber(page, "fromAngle", "From angle", Params.fromAngle);
      toAngle = addNumber(page, "toAngle", "To angle", Params.toAngle);
      cutSection = addChoice(page, "cutSection", "Cut section", Params.cutSection, "Entire", "First half", "Second half");

      page = addTab(tabs, "Options");
      toolType = addChoice(page, "toolType", "Tool type", Params.toolType, "Ball nose", "Flat end mill", "V-cutter");
      insideEdge = addCheck(page, "insideEdge", "Inside edge", Params.insideEdge);
      finalCutOnly = addCheck(page, "finalCutOnly", "Final cut only", Params.finalCutOnly);
      addMOP = addCheck(page, "addMOP", "Add machining operation", Params.addMOP);
      createCode = addCheck(page, "createCode", "Create G-code", Params.createCode);
      showStats = addCheck(page, "showStats", "Show stats", Params.showStats);
      restoreDefaults = addCheck(page, "restoreDefaults", "Restore defaults", Params.restoreDefaults);

      // Handed to CurvedSurfaceEngrave so it can report progress in this window.
      progressBar.Name = "progressBar";
      progressBar.SetBounds(10, 280, 330, 20);
      Controls.Add(progressBar);

      Button generate = new Button();
      generate.Name = "generate";
      generate.Text = TextTranslation.Translate("Generate");
      generate.SetBounds(180, 315, 75, 28);
      // Generate has no DialogResult of its own, so it closes the dialog only when generate_Click
      // sets one; Cancel closes at once.
      generate.Click += new EventHandler(generate_Click);
      Controls.Add(generate);

      Button cancel = new Button();
      cancel.Name = "cancel";
      cancel.Text = TextTranslation.Translate("Cancel");
      cancel.DialogResult = DialogResult.Cancel;
      cancel.SetBounds(265, 315, 75, 28);
      Controls.Add(cancel);

      AcceptButton = generate;
      CancelButton = cancel;
    }

    /// <summary>
    /// Puts what the selection gives into Params and returns the surface type for its kind.
    /// </summary>
    private static int seedParams(int type, object profile, object path)
    {
      // Written even when path is null, so a path from an earlier selection is not carried over.
      Params.pathToFollow = path;
      if (type == 0)
      {
        // A line selection must arrive as a Polyline; its first two vertices become the end
        // points, and the method then falls through to return 0.
        PolylineItemList line = ((Polyline)profile).Points;
        Params.px1 = line[0].Point.X;
        Params.py1 = line[0].Point.Y;
        Params.px2 = line[1].Point.X;
        Params.py2 = line[1].Point.Y;
      }
      else if (type == 1 || type == 2)
      {
        // seedRound sets the radius and the start angle first, so start uses the new values. For
        // example, a circle centred at (10,5) with radius 4 gets fromAngle 0, which gives the
        // second point (14,5).
        Point3F centre = seedRound(profile);
        double start = Params.fromAngle * Math.PI / 180.0;
        Params.px1 = centre.X;
        Params.py1 = centre.Y;
        Params.px2 = centre.X + Params.radius * Math.Cos(start);
        Params.py2 = centre.Y + Params.radius * Math.Sin(start);
        return 2;
      }
      else if (type == 3)
      {
        // A profile that is not a Polyline leaves surfacePolyline null and the end points
        // unchanged, but the Profile type is still returned.
        Polyline poly = profile as Polyline;
        Params.surfacePolyline = poly;
        if (poly != null)
        {
          Point3F last = poly.Points[poly.Points.Count - 1].Point;
          Point3F low = new Point3F(), high = new Point3F();
          // low takes the smallest X, Y and Z over all vertices, so Z values 0, -2 and -1 set
          // targetDepth to -2.
          poly.GetExtrema(ref low, ref high);
          Params.px1 = poly.FirstPoint.X;
          Params.py1 = poly.FirstPoint.Y;
          Params.px2 = last.X;
          Params.py2 = last.Y;
          Params.targetDepth = low.Z;
        }
        if (path is Circle || path is Arc)
        {
          // Only the path's radius and angles are used; its centre is discarded, and a path of any
          // other kind leaves them as they were.
          seedRound(path);
        }
        return 5;
      }
      return 0;
    }

    /// <summary>
    /// A circle or an arc gives its radius and its angles; returns its centre.
    /// </summary>
    private static Point3F seedRound(object round)
    {
      if (round is Circle)
      {
        // A circle always covers the full 0 to 360 degrees.
        Params.radius = ((Circle)round).Radius;
        Params.fromAngle = 0;
        Params.toAngle = 360;
        return ((Circle)round).Center;
      }
      Arc arc = (Arc)round;
      Params.radius = arc.Radius;
      // The end angle is Start plus Sweep, so Start 30 with Sweep -60 gives 30 to -30.
      Params.fromAngle = arc.Start;
      Params.toAngle = arc.Start + arc.Sweep;
      return arc.Point;
    }

    private static TabPage addTab(TabControl tabs, string text)
    {
      // The tab's name stays in the untranslated text and only its title is translated.
      TabPage page = new TabPage(TextTranslation.Translate(text));
      page.Name = text;
      tabs.TabPages.Add(page);
      return page;
    }

    // Adds a labelled control on the page's next row.
    private static T addField<T>(TabPage page, string name, string label, T control) where T : Control
    {
      // Each field adds two controls, so half the count is the row index: the third field sees 4
      // controls, lands in row 2 and gets top 62.
      int top = 10 + page.Controls.Count / 2 * 26;
      Label text = new Label();
      text.Text = TextTranslation.Translate(label);
      text.SetBounds(10, top + 3, 150, 20);
      page.Controls.Add(text);
      control.Name = name;
      // Holds the translated label, which the warning in generate_Click puts into its message.
      control.Tag = text.Text;
      control.SetBounds(170, top, 140, 22);
      page.Controls.Add(control);
      return control;
    }

    private TextBox addNumber(TabPage page, string name, string label, double value)
    {
      TextBox box = addField(page, name, label, new TextBox());
      // R keeps enough digits to read the value back exactly, and the current culture matches the
      // separator that number parses with.
      box.Text = value.ToString("R", CultureInfo.CurrentCulture);
      numberFields.Add(box);
      return box;
    }

    private static CheckBox addCheck(TabPage page, string name, string label, bool value)
    {
      CheckBox box = addField(page, name, label, new CheckBox());
      box.Checked = value;
      return box;
    }

    private static ComboBox addChoice(TabPage page, string name, string label, int value, params string[] items)
    {
      ComboBox box = addField(page, name, label, new ComboBox());
      box.DropDownStyle = ComboBoxStyle.DropDownList;
      foreach (string item in items)
      {
        box.Items.Add(TextTranslation.Translate(item));
      }
      // value must be an index of items, or -1 for no selection; anything else throws.
      box.SelectedIndex = value;
      return box;
    }

    private static double number(TextBox box)
    {
      // Throws on text that is not a number, so it is only called after the check in
      // generate_Click.
      return Double.Parse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture);
    }

    private void generate_Click(object sender, EventArgs e)
    {
      double value;
      // The check runs before anything is copied, so a bad box leaves Params untouched; only the
      // first bad box is named, and the dialog stays open.
      foreach (TextBox box in numberFields)
      {
        if (!Double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
          MessageBox.Show(TextTranslation.Translate("WARNING - ") + box.Tag + TextTranslation.Translate(" is not a number."), TextTranslation.Translate("Warning..."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return;
        }
      }
      // Every box is copied back, including the target depth when its box is disabled, where it
      // still holds the seeded value.
      Params.px1 = number(x1);
      Params.py1 = number(y1);
      Params.px2 = number(x2);
      Params.py2 = number(y2);
      Params.width = number(width);
      Params.radius = number(radius);
      Params.layerName = layerName.Text;
      Params.targetDepth = number(targetDepth);
      Params.depthIncrement = number(depthIncrement);
      Params.stepover = number(stepover);
      Params.stepoverFinishing = number(stepoverFinishing);
      Params.toolDiameter = number(toolDiameter);
      Params.accuracy = number(accuracy);
      Params.roundTrip = roundTrip.Checked;
      Params.fromAngle = number(fromAngle);
      Params.toAngle = number(toAngle);
      Params.cutSection = cutSection.SelectedIndex;
      Params.toolType = toolType.SelectedIndex;
      Params.insideEdge = insideEdge.Checked;
      Params.finalCutOnly = finalCutOnly.Checked;
      Params.addMOP = addMOP.Checked;
      Params.createCode = createCode.Checked;
      Params.showStats = showStats.Checked;
      Params.restoreDefaults = restoreDefaults.Checked;

      // Only the constructor is called before OK is read; it reads the Params values just written.
      CurvedSurfaceEngrave engrave = new CurvedSurfaceEngrave(surfaceType.SelectedIndex, progressBar);
      // When the values fail, the warnings are already shown and the dialog stays open to mend them.
      if (engrave.OK)
      {
        if (Params.showStats)
        {
          MessageBox.Show(engrave.kountP + TextTranslation.Translate(" passes, ") + engrave.kountRC + TextTranslation.Translate(" roughing cuts, ") + engrave.kountFC + TextTranslation.Translate(" finishing cuts"), TextTranslation.Translate("Curved Surface"));
        }
        // Setting DialogResult closes a modally shown dialog with that result.
        DialogResult = DialogResult.OK;
      }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      // Saved on every close, Cancel included; StartPosition is Manual, so the location used on
      // opening is left to whoever creates the form.
      Params.formXpos = DesktopLocation.X;
      Params.formYpos = DesktopLocation.Y;
      base.OnFormClosed(e);
    }
  }
}
