using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

using CamBam;
using CamBam.CAD;
using CamBam.Geom;
using CamBam.Util;
using CamBam.UI;
using CamBam.CAM;

using System.Linq;

namespace CurvedSurfacePlugin
{
  class CurvedSurfaceEngrave
  {

    int type;
    string layerName;

    double rad, accuracy, thetaAccuracy;
    double theta, alpha, beta, phi1, phi2, phiFirst, phiLast, dphi;
    double targetDepth, d, depthIncrement;
    double stepover, stepoverFinishing, angle, dr;
    double v1, v2, z1, z2;
    double toolDiameter, widthAdjust, startAR, endAR;
    double z, px1, py1, px2, py2;
    double x1, y1, x2, y2;
    double width, pathLen;
    double radius, len;

    int toolType;
    bool insideEdge, finalCutOnly, addMOP, createCode;

    Vector2F v, vunit, vnorm;
    ICADView view;
    CADFile file;
    Layer newLayer;

    public int kountP, kountRC, kountFC;

    int cutSection;

    public bool OK = true;

    DebugDialog dd = new DebugDialog();

    ProgressBar progressBar;
    double progress;
    int count;
    bool concaveWarning;
    double maxConcaveError;
    int debugcount;

    // Constructor, do data processing and create new cut layer.
    public CurvedSurfaceEngrave(int type, ProgressBar progressBar)
    {
      // Show debug dialog when required
      if (Params.debug)
      {
        dd.Show();
      }
      this.type = type;
      this.progressBar = progressBar;
      Params.type = type;
      layerName = Params.layerName;
      x1 = Params.px1;
      y1 = Params.py1;
      x2 = Params.px2;
      y2 = Params.py2;
      width = Params.width;
      radius = Params.radius;
      startAR = Params.fromAngle * Math.PI / 180.0;
      endAR = Params.toAngle * Math.PI / 180.0;
      targetDepth = Params.targetDepth;
      depthIncrement = Params.depthIncrement;
      toolDiameter = Params.toolDiameter;
      stepover = Params.stepover;
      stepoverFinishing = Params.stepoverFinishing;
      accuracy = Params.accuracy;
      toolType = Params.toolType;
      insideEdge = Params.insideEdge;
      finalCutOnly = Params.finalCutOnly;
      addMOP = Params.addMOP;
      createCode = Params.createCode;

      // cut section for ends and ellipses
      cutSection = Params.cutSection;

      view = CamBamUI.MainUI.ActiveView;
      file = view.CADFile;

      // if cutting ends or ellipses, use entire ellipse length and double it
      if (type == 1 && cutSection == 0)
      {
        // if cutting an arc, just double it
        x1 = x1 + (x2 - x1) / 2;
        y1 = y1 + (y2 - y1) / 2;
      }
      else if (type == 1 && cutSection == 1)
      {
        // full ellipse, triple it
        x2 = x1 + (x2 - x1) * 2;
        y2 = y1 + (y2 - y1) * 2;
        x1 = x1 + (x2 - x1) / 2;
        y1 = y1 + (y2 - y1) / 2;
      }
      else if (type == 1)
      {
        // cutting arc, do nothing
      }
      // Check if layer name exists
      // Not very good checking
      int duplicateCount = 0;
      bool recheck = true;
      string t = "";
      string foundLayer = t;   // just to get it the right type
      // Repeats until no layer has the name. A trailing number is stripped and replaced by the
      // retry count. Example: "Cut" exists, so "Cut 1". If "Cut 1" also exists, the next try is
      // "Cut 2".
      while (recheck)
      {
        recheck = false;
        foreach (Layer layer in file.Layers)
        {
          t = layer.Name;
          if (t.Equals(layerName))
          {
            recheck = true;
            foundLayer = t;
          }
        }
        if (recheck)
        {
          duplicateCount++;
          string str = foundLayer.Trim();
          string[] words = foundLayer.Split(' ');
          string end = words[words.Length - 1];
          string base1 = str;
          int result;
          if (Int32.TryParse(end, out result))
          {
            // Only a final space-separated integer is treated as a suffix. "Cut2" stays whole and
            // becomes "Cut2 1".
            base1 = str.Substring(0, str.LastIndexOf(" "));
          }

          layerName = base1 + " " + Convert.ToString(duplicateCount);
        }
        Params.layerName = layerName;
      }
      // set up arrays for layer calculations
      calcShape();

      // process data
      if (dataChecked())
      {
        try
        {
          // create new layer for cut path
          newLayer = file.CreateLayer(layerName);
          newLayer.Tag = "";
          file.SetActiveLayer(layerName);
          calcPaths();
          // For one-way finishing output, the layer tag records how many reference polylines the
          // last pass produced.
          if (!Params.roundTrip && Params.finalCutOnly)
          {
            newLayer.Tag = Params.nrtTag + ":" + Params.numRefPolys;
          }
          newLayer.Update();
          if (addMOP)
          {
            createMOP();
            OK = true;
          }
        }
        catch (Exception ex)
        {
          MessageBox.Show(TextTranslation.Translate("ERROR in computation"), TextTranslation.Translate("Warning..."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
          MessageBox.Show(ex.ToString());
          OK = false;
        }
      }
    }

    private void initKounts()
    {
      kountP = 0;
      kountRC = 0;
      kountFC = 0;
    }

    private void addKounts()
    {
      // A pass counts as finishing when finishing only was chosen or both stepovers are equal.
      // Otherwise it counts as roughing.
      if (stepover == stepoverFinishing || finalCutOnly)
      {
        kountFC += 1;
      }
      else
      {
        kountRC += 1;
      }
    }

    /// <summary>
    /// The fraction can exceed 100 because numberOfCuts is only an estimate, so it is clamped to
    /// the bar's 0–100 range.
    /// </summary>
    private void setProgress(double value)
    {
      int pValue = (int)Math.Round(value);
      if (pValue < 0) pValue = 0;
      if (pValue > 100) pValue = 100;
      progressBar.Value = pValue;
    }

    /// <summary>
    /// Estimated number of passes, used only as the progress denominator. It is truncated to an
    /// integer and may be 0.
    /// </summary>
    private int numberOfCuts()
    {
      int n;
      if (type == 0 || type == 1 || type == 4 || type == 5)
      {
        if (Params.pathToFollow != null)
        {
          if (finalCutOnly)
          {
            n = (int)(pathLen / stepoverFinishing);
          }
          else
          {
            n = (int)((pathLen / stepover) * Math.Abs((targetDepth - depthIncrement) / depthIncrement));
            n = n + (int)(pathLen / stepoverFinishing);
          }
        }
        else
        {
          if (finalCutOnly)
          {
            n = (int)(width / stepoverFinishing);
          }
          else
          {
            n = (int)((width / stepover) * Math.Abs((targetDepth - depthIncrement) / depthIncrement));
            n = n + (int)(width / stepoverFinishing);
          }
        }
      }
      else
      {
        if (finalCutOnly)
        {
          // The angular types multiply the span in radians by len, so the stepover is measured as
          // arc length at radius len.
          n = (int)(len * ((endAR - startAR) / stepoverFinishing));
        }
        else
        {
          n = (int)(len * ((endAR - startAR) / stepover) * Math.Abs((targetDepth - depthIncrement) / depthIncrement));
          n = n + (int)(width / stepoverFinishing);
        }
      }

      return n;
    }

    private bool dataChecked()
    {
      // return true for OK, false for NOT OK
      bool flag = true;

      OK = true;

      // A depth greater than the half-length has no circle through the chord with that sagitta.
      // Type 5 takes its depth from the profile, so it is exempt.
      if ((Math.Abs(targetDepth) / len > 1) && (type != 5))
      {
        flag = false;
        OK = false;
        MessageBox.Show(TextTranslation.Translate("WARNING - TargetDepth of ") + targetDepth + TextTranslation.Translate(" is too large for geometry size of ") + len, TextTranslation.Translate("Warning..."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      // check for too many segments (slow loading of gcode)
      double nSeg = theta / thetaAccuracy;

      if (type != 5 && (nSeg > Params.maxSegments))
      {
        flag = false;
        OK = false;
        MessageBox.Show(TextTranslation.Translate("WARNING - Number of polyline segments of ") + nSeg + TextTranslation.Translate(" exceeds limit (") + Params.maxSegments + ")," + TextTranslation.Translate(" accuracy of ") + accuracy + TextTranslation.Translate(" is too small."), TextTranslation.Translate("Warning..."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }

      return flag;
    }

    private void calcShape()
    {
      v = new Vector2F(x2 - x1, y2 - y1);
      vunit = v.Unit();
      vnorm = vunit.Normal();
      len = Math.Abs(v.Length);
      double h = Math.Abs(targetDepth);
      double b = len;
      // theta is the arc angle of a circle through the half-chord len with sagitta |targetDepth|,
      // so rad = (b² + h²) / (2h). Example: len 10, depth 2 gives theta ≈ 0.395 rad and rad = 104
      // / 4 = 26.
      theta = Math.Atan(2 * h * b / (b * b - h * h));
      rad = b / Math.Sin(theta);

      // define accuracy in radians
      thetaAccuracy = accuracy / rad;

      // Half-angle subtended by len at radius rad. Example: atan(10 / 26) ≈ 0.367 rad. Types 0 and
      // 2 use it to size the first offset and the per-pass depth step.
      alpha = Math.Atan(len / rad);

      // define dphi based on accuracy
      dphi = thetaAccuracy;
      d = targetDepth;
    }

    private void calcPaths()
    {
      setProgress(0.0);
      // Number of cuts
      int nCuts = numberOfCuts();
      maxConcaveError = 0.0;
      bool flag = true;

      if (type == 0)
      {
        // type 0 -> half pipe
        kountP = 0;
        initKounts();
        z = 0; widthAdjust = 0.0; count = 0;
        if (insideEdge)
        {
          widthAdjust = toolDiameter / 2.0;
        }
        width = width - widthAdjust;
        // Starting offset above the final surface. With tan(alpha) = len/rad this is √(len² +
        // rad²) − rad. Example: len 10, rad 26 gives √776 − 26 ≈ 1.86.
        dr = len / Math.Sin(alpha) - rad;
        do
        {
          kountP += 1;
          flag = true;
          z = z - depthIncrement;
          if (z < targetDepth)
          {
            z = targetDepth;
          }
          beta = alpha / 2.0;

          // Each pass removes depthIncrement·cos(alpha/2) from the offset, clamped at 0, which is
          // the last pass.
          dr = dr - depthIncrement * Math.Cos(beta);
          if (dr < 0.0)
          {
            dr = 0.0;
          }
          if (finalCutOnly)
          {
            z = targetDepth;
            dr = 0;
            stepover = stepoverFinishing;
          }
          // Angle at which the offset circle reaches the half-length len.
          phiLast = Math.Asin(len / (rad + dr));

          double n = widthAdjust;

          do
          {
            count += 1;
            progress = count * 100.0 / nCuts;
            setProgress(progress);
            // The start angle puts z1 at exactly 0, so every cut starts at the stock surface: (rad
            // + dr)·cos(phi1) = rad.
            phi1 = Math.Acos(rad / (rad + dr));
            phi2 = phi1 + dphi;
            phiFirst = phi1;

            Polyline newPath = new Polyline();
            addKounts();

            bool writePoint = true;
            double slopeAngle;
            double tipXadjust = 0.0;
            double tipZadjust = 0.0;

            do
            {
              if (phi2 > phiLast)
              {
                phi2 = phiLast;
              }
              v1 = (rad + dr) * Math.Sin(phi1);
              v2 = (rad + dr) * Math.Sin(phi2);
              z1 = -(rad - (rad + dr) * Math.Cos(phi1));
              z2 = -(rad - (rad + dr) * Math.Cos(phi2));
              // The last segment is clipped to len, with its Z interpolated along the segment.
              if (v2 > len)
              {
                z2 = z1 - Math.Abs((z1 - z2) / (v1 - v2)) * (len - v1);
                v2 = len;
              }
              // The segment's slope angle drives the tip compensation below.
              slopeAngle = Math.Atan2(Math.Abs(z2 - z1), Math.Abs(v2 - v1));

              // modd for ball and endmill
              tipXadjust = 0.0;
              tipZadjust = 0.0;
              if (toolType == 0)
              {
                // ball endmill has a radius, Xadjust has the x value to correct,
                // Z adjust has the z value to correct
                tipXadjust = (toolDiameter / 2.0) * Math.Sin(slopeAngle);
                tipZadjust = (toolDiameter / 2.0) * (1.0 - Math.Cos(slopeAngle));
              }
              if (toolType == 1)
              {
                // endmill has NO radius, Xadjust has the x+half dia value to correct,
                // Z adjust has no z value to correct
                tipXadjust = toolDiameter / 2.0;
                tipZadjust = 0.0;
              }
              if (toolType == 2)
              {
                // v-cutter has NO radius, Xadjust has a zero value to correct,
                // Z adjust has no z value to correct
                tipXadjust = 0.0;
                tipZadjust = 0.0;
              }

              px1 = x1 + vunit.X * (v1 + tipXadjust) + vnorm.X * n;
              px2 = x1 + vunit.X * (v2 + tipXadjust) + vnorm.X * n;
              py1 = y1 + vunit.Y * (v1 + tipXadjust) + vnorm.Y * n;
              py2 = y1 + vunit.Y * (v2 + tipXadjust) + vnorm.Y * n;
              if (writePoint)
              {
                newPath.Add(px1, py1, z1 - tipZadjust);
              }
              writePoint = false;
              newPath.Add(px2, py2, z2 - tipZadjust);

              phi1 = phi1 + dphi;
              phi2 = phi1 + dphi;
            } while ((v1 < len + tipXadjust) && phi1 < phiLast);
            // do reverse path to return to start

            if (Params.roundTrip && flag == false)
            {
              newPath.Reverse();
              flag = true;
            }
            else
            {
              flag = false;
            }

            file.Add(newPath);
            // n is clamped to width before the test, so the last pass always lands on width. The
            // exact comparison then ends the loop, because the clamp alone keeps n ≤ width.
            if (n == width)
            {
              break;
            }
            n = n + stepover;
            if (n > width)
            {
              n = width;
            }
          } while (n <= width);
          // The roughing stepover switches to the finishing stepover for the passes that follow
          // once the next depth step would reach the surface.
          if (dr <= depthIncrement * Math.Cos(beta))
          {
            stepover = stepoverFinishing;
          }
        } while (dr > 0.0);
      }
      else if (type == 1)
      {
        // type 1 -> Ellipse
        kountP = 0;
        initKounts();
        count = 0;
        dr = 0;
        widthAdjust = 0.0;
        if (insideEdge)
        {
          widthAdjust = toolDiameter / 2.0;
        }
        width = width - widthAdjust;
        do
        {
          kountP += 1;
          flag = true;
          // beta is computed before dr changes. It is assigned here and in type 3 and read only in
          // types 0 and 2.
          beta = Math.Atan(len / (rad - Math.Abs(z) + dr));
          dr = dr + depthIncrement;
          if (dr > Math.Abs(targetDepth))
          {
            dr = Math.Abs(targetDepth);
          }
          z = -dr;
          if (z < targetDepth)
          {
            z = targetDepth;
          }
          if (finalCutOnly)
          {
            z = targetDepth;
            dr = -z;
            stepover = stepoverFinishing;
          }
          // Ellipse passes use a circle concentric at rad + targetDepth, growing with dr. phiLast
          // is where it meets the Z = 0 line. Example: rad 26, depth −2, dr 1 gives acos(24/25) ≈
          // 0.284 rad.
          phiLast = Math.Acos((rad + targetDepth) / (rad + targetDepth + dr));
          phiFirst = -phiLast;

          double n = widthAdjust;

          do
          {
            count += 1;
            progress = count * 100.0 / nCuts;
            setProgress(progress);
            phi1 = phiFirst;
            phi2 = phi1 + dphi;

            // Section 1 cuts only the negative half, up to angle 0. Section 2 cuts only the
            // positive half, from angle 0.
            if (cutSection == 1)
            {
              phiLast = 0.0;
            }
            else if (cutSection == 2)
            {
              phi1 = 0.0;
              phi2 = phi1 + dphi;
            }

            Polyline newPath = new Polyline();
            addKounts();

            bool writePoint = true;
            double slopeAngle;
            double tipXadjust = 0.0;
            double tipZadjust = 0.0;   // z value to correct
            bool skipMove = false;
            double oldZ2 = 0.0;

            do
            {
              if (phi2 > phiLast)
              {
                phi2 = phiLast;
              }
              v1 = (rad + targetDepth + dr) * Math.Sin(phi1);
              v2 = (rad + targetDepth + dr) * Math.Sin(phi2);
              z1 = (rad + targetDepth) - (rad + targetDepth + dr) * Math.Cos(phi1);
              z2 = (rad + targetDepth) - (rad + targetDepth + dr) * Math.Cos(phi2);

              if (v2 > len)
              {
                v2 = len;
              }
              slopeAngle = Math.Atan2(Math.Abs(z2 - z1), Math.Abs(v2 - v1));

              // adjust for tip radius for ball and endmill - should do for vbit, but don't know what
              // router controller does with endmill type of cut (no depth benefit)

              tipXadjust = 0.0;
              tipZadjust = 0.0;
              skipMove = false;
              if (toolType == 0)
              {
                // ball endmill has a radius, Xadjust has the x value to correct,
                // Z adjust has the z value to correct
                tipXadjust = (toolDiameter / 2.0) * Math.Sin(slopeAngle);
                tipZadjust = -(toolDiameter / 2.0) * (1.0 - Math.Cos(slopeAngle));

                // factor out the ball endmill radius on edges for tool offset
                tipXadjust *= Math.Abs(dr / targetDepth);
                tipZadjust *= Math.Abs(dr / targetDepth);
              }
              if (toolType == 1)
              {
                // endmill has NO radius, Xadjust has the x+half dia value to correct,
                // Z adjust has no z value to correct
                tipXadjust = toolDiameter / 2.0;
                tipZadjust = 0.0;

                // Should trap for large tool compared to crossover X point
                if (cutSection == 0)
                {
                  // For the whole end, a flat cutter move is skipped when the half-diameter
                  // exceeds the distance to the centre crossing.
                  if (((tipXadjust > Math.Abs(v2))) || ((tipXadjust > Math.Abs(v1))))
                  {
                    skipMove = true;
                  }
                }
              }
              if (toolType == 2)
              {
                // v-cutter has NO radius, Xadjust has a zero value to correct,
                // Z adjust has no z value to correct
                tipXadjust = 0.0;
                tipZadjust = 0.0;
              }


              // check for negative paths.
              if (phi1 < 0 && (phi2 <= 0))
              {
                // negative side
                v1 = v1 + tipXadjust;
                v2 = v2 + tipXadjust;
              }
              else if ((phi1 >= 0) && phi2 > 0)
              {
                // positive side
                v1 = v1 - tipXadjust;
                v2 = v2 - tipXadjust;
              }
              // On the rising side, a point below the previous Z is skipped, so compensation never
              // drives the tool back down.
              if ((phi2 > 0.0) && (z2 + tipZadjust < oldZ2))
              {
                skipMove = true;
              }

              px1 = x1 + vunit.X * (v1) + vnorm.X * n;
              px2 = x1 + vunit.X * (v2) + vnorm.X * n;
              py1 = y1 + vunit.Y * (v1) + vnorm.Y * n;
              py2 = y1 + vunit.Y * (v2) + vnorm.Y * n;
              if (writePoint)
              {
                // Plunge from Z 0 at the start for full ends and sections. For arc sections, the
                // plunge starts one depth increment above the first cut.
                if (cutSection == 0 || cutSection == 1)
                {
                  // minimize Z jump on findish pass or ball endmill
                  if ((z1 + tipZadjust) < 0)
                  {
                    newPath.Add(px1, py1, 0.0);
                  }

                  
                }
                else if (cutSection == 2)
                {
                  // Minimize Z jump on arcs
                  if ((z1 + tipZadjust) < 0)
                  {
                    newPath.Add(px1, py1, z1 + tipZadjust + depthIncrement);
                  }
                }
                newPath.Add(px1, py1, z1 + tipZadjust);

              }

              writePoint = false;
              oldZ2 = z2 + tipZadjust;
              if (!skipMove)
              {
                newPath.Add(px2, py2, z2 + tipZadjust);
              }

              phi1 = phi2;
              phi2 = phi2 + dphi;
            } while ((v2 < len) && (v1 < len) && (phi1 < phiLast));

            if (cutSection == 0 || cutSection == 2)
            {
              // Minimize Z jump on end or arc pass
              if ((z2 + tipZadjust) < 0)
              {
                newPath.Add(px2, py2, 0.0);
              }
            }
            else if (cutSection == 1)
            {
              if ((z1 + tipZadjust) < 0)
              {
                newPath.Add(px2, py2, z1 + tipZadjust + depthIncrement);
              }
            }


            if (Params.roundTrip && flag == false)
            {
              newPath.Reverse();
              flag = true;
            }
            else
            {
              flag = false;
            }

            file.Add(newPath);
            if (n == width)
            {
              break;
            }
            n = n + stepover;
            if (n > width)
            {
              n = width;
            }
          } while (n <= width);
          if (z <= targetDepth + depthIncrement)
          {
            stepover = stepoverFinishing;
          }
        } while (z > targetDepth);
      }
      else if (type == 2)
      {
        // type 2 -> Half pipe with cut in angular direction
        kountP = 0;
        initKounts();
        count = 0;
        dr = len / Math.Sin(alpha) - rad;
        widthAdjust = 0.0;
        if (insideEdge)
        {
          // Dividing the half-diameter by len converts it to an angle at radius len, so the
          // angular limits are trimmed inward.
          widthAdjust = toolDiameter / 2.0 / len;
        }
        startAR = startAR + widthAdjust;
        endAR = endAR - widthAdjust;
        do
        {
          kountP += 1;
          flag = true;
          beta = alpha / 2.0;

          dr = dr - depthIncrement * Math.Cos(beta);

          z = z - depthIncrement * Math.Cos(beta);
          if (z < targetDepth)
          {
            z = targetDepth;
          }
          if (dr < 0.0)
          {
            dr = 0.0;
          }
          if (finalCutOnly)
          {
            z = targetDepth;
            dr = 0;
            stepover = stepoverFinishing;
          }

          phiLast = Math.Asin(len / (rad + dr));
          angle = startAR;
          do
          {
            count += 1;
            progress = count * 100.0 / nCuts;
            setProgress(progress);
            phi1 = Math.Acos(rad / (rad + dr));
            phi2 = phi1 + dphi;

            Polyline newPath = new Polyline();
            addKounts();

            bool writePoint = true;
            double slopeAngle;
            double tipXadjust = 0.0;
            double tipZadjust = 0.0;

            do
            {
              if (phi2 > phiLast)
              {
                phi2 = phiLast;
              }
              v1 = (rad + dr) * Math.Sin(phi1);
              v2 = (rad + dr) * Math.Sin(phi2);
              z1 = -(rad - (rad + dr) * Math.Cos(phi1));
              z2 = -(rad - (rad + dr) * Math.Cos(phi2));
              if (v2 > len)
              {
                z2 = z1 - Math.Abs((z1 - z2) / (v1 - v2)) * (len - v1);
                v2 = len;
              }
              slopeAngle = Math.Atan(Math.Abs((z2 - z1) / (v2 - v1)));

              // modd for ball and endmill
              tipXadjust = 0.0;
              tipZadjust = 0.0;
              if (toolType == 0)
              {
                // ball endmill has a radius, Xadjust has the x value to correct,
                // Z adjust has the z value to correct
                tipXadjust = (toolDiameter / 2.0) * Math.Sin(slopeAngle);
                tipZadjust = (toolDiameter / 2.0) * (1.0 - Math.Cos(slopeAngle));
              }
              if (toolType == 1)
              {
                // endmill has NO radius, Xadjust has the x+half dia value to correct,
                // Z adjust has no z value to correct
                tipXadjust = toolDiameter / 2.0;
                tipZadjust = 0.0;
              }
              if (toolType == 2)
              {
                // v-cutter has NO radius, Xadjust has a zero value to correct,
                // Z adjust has no z value to correct
                tipXadjust = 0.0;
                tipZadjust = 0.0;
              }

              v1 = v1 + tipXadjust;
              if (v1 < 0)
              {
                v1 = 0.0;
              }
              v2 = v2 + tipXadjust;

              px1 = x1 + v1 * Math.Cos(angle);
              py1 = y1 + v1 * Math.Sin(angle);
              px2 = x1 + v2 * Math.Cos(angle);
              py2 = y1 + v2 * Math.Sin(angle);

              if (writePoint)
              {
                // Compares Z with the X adjustment; the sibling branches compare with the Z
                // adjustment.
                if ((z1 - tipXadjust) < 0)
                {
                  newPath.Add(px1, py1, 0.0);
                }
                newPath.Add(px1, py1, z1 - tipZadjust);
              }
              writePoint = false;
              newPath.Add(px2, py2, z2 - tipZadjust);
              phi1 = phi1 + dphi;
              phi2 = phi1 + dphi;
              // phi2 is capped at a quarter turn, which keeps sin monotonic along the pass.
              if (phi2 > (Math.PI / 2.0))
              {
                phi2 = Math.PI / 2.0;
              }
            } while ((v1 <= len + tipXadjust) && phi1 <= phiLast);

            if (Params.roundTrip && flag == false)
            {
              newPath.Reverse();
              flag = true;
            }
            else
            {
              flag = false;
            }
            file.Add(newPath);
            if (angle == endAR)
            {
              break;
            }
            // The angular step is stepover/len, which keeps the arc-length spacing at the outer
            // end. Example: stepover 1 on len 10 gives 0.1 rad.
            angle = angle + stepover / len;
            if (angle > endAR)
            {
              angle = endAR;
            }
          } while (angle <= endAR);
          if (dr <= depthIncrement * Math.Cos(beta))
          {
            stepover = stepoverFinishing;
          }
        } while (dr > 0.0);
      }
      else if (type == 3)
      {
        // type 3 -> Ellipse with cut on radial direction
        kountP = 0;
        initKounts();
        count = 0;
        dr = 0;
        widthAdjust = 0.0;
        if (insideEdge)
        {
          widthAdjust = toolDiameter / 2.0 / len;
        }
        startAR = startAR + widthAdjust;
        endAR = endAR - widthAdjust;
        do
        {
          kountP += 1;
          flag = true;

          beta = Math.Atan(len / (rad - Math.Abs(z) + dr));
          dr = dr + depthIncrement;
          if (dr > Math.Abs(targetDepth))
          {
            dr = Math.Abs(targetDepth);
          }
          z = -dr;
          if (z < targetDepth)
          {
            z = targetDepth;
          }
          if (finalCutOnly)
          {
            z = targetDepth;
            dr = -z;
            stepover = stepoverFinishing;
          }
          phiLast = Math.Acos((rad + targetDepth) / (rad + targetDepth + dr));

          angle = startAR;
          do
          {
            count += 1;
            progress = count * 100.0 / nCuts;
            setProgress(progress);
            phi1 = 0.0;
            phi2 = phi1 + dphi;

            Polyline newPath = new Polyline();
            addKounts();

            bool writePoint = true;
            double slopeAngle;
            double tipXadjust = 0.0;
            double tipZadjust = 0.0;
            bool skipMove = false;
            double oldZ2 = 0.0;

            do
            {
              if (phi2 > phiLast)
              {
                phi2 = phiLast;
              }
              v1 = (rad + targetDepth + dr) * Math.Sin(phi1);
              v2 = (rad + targetDepth + dr) * Math.Sin(phi2);
              z1 = (rad + targetDepth) - (rad + targetDepth + dr) * Math.Cos(phi1);
              z2 = (rad + targetDepth) - (rad + targetDepth + dr) * Math.Cos(phi2);

              slopeAngle = Math.Atan2(Math.Abs(z2 - z1), Math.Abs(v2 - v1));

              // adjust for tip radius for ball and endmill - should do for vbit, but don't know what

              // cam the controller does with endmill type of cut (no depth benefit)
              tipXadjust = 0.0;
              tipZadjust = 0.0;
              skipMove = false;
              if (toolType == 0)
              {
                // ball endmill has a radius, Xadjust has the x value to correct,
                // Z adjust has the z value to correct
                tipXadjust = (toolDiameter / 2.0) * Math.Sin(slopeAngle);
                tipZadjust = -(toolDiameter / 2.0) * (1.0 - Math.Cos(slopeAngle));

                // factor out the ball endmill radius on edges for tool offset
                tipXadjust *= Math.Abs(dr / targetDepth);
                tipZadjust *= Math.Abs(dr / targetDepth);

              }
              if (toolType == 1)
              {
                // endmill has NO radius, Xadjust has the x+half dia value to correct,
                // Z adjust has no z value to correct

                // make the "end" of the ellipse an angular linear feed at a constant tool dia
                if (Math.Abs(phi1) > ((toolDiameter / 2.0) / rad))
                {
                  tipXadjust = toolDiameter / 2.0;
                }
                else
                {
                  tipZadjust = toolDiameter * Math.Tan(slopeAngle);
                }

                // make the "end" of the ellipse an arbitrary linear feed at a constant rate to avoid the gouge
                if (phi1 < ((toolDiameter / 2) / rad))
                {
                  skipMove = true;
                }
              }
              if (toolType == 2)
              {
                // v-cutter has NO radius, Xadjust has a zero value to correct,
                // Z adjust has no z value to correct
                tipXadjust = 0.0;
                tipZadjust = 0.0;
              }

              v1 = v1 - tipXadjust;
              if (v1 < 0)
              {
                v1 = 0.0;
              }
              v2 = v2 - tipXadjust;
              if (v2 < 0)
              {
                v2 = 0.0;
              }
              if ((phi2 > 0.0) && (z2 + tipZadjust < oldZ2))
              {
                skipMove = true;
              }

              px1 = x1 + v1 * Math.Cos(angle);
              py1 = y1 + v1 * Math.Sin(angle);
              px2 = x1 + v2 * Math.Cos(angle);
              py2 = y1 + v2 * Math.Sin(angle);

              if (writePoint)
              {
                if ((z1 + tipZadjust) < 0)
                {
                  newPath.Add(px1, py1, z1 + tipZadjust + depthIncrement);
                }
                newPath.Add(px1, py1, z1 + tipZadjust);
              }
              writePoint = false;
              oldZ2 = z2 + tipZadjust;
              if (!skipMove)
              {
                newPath.Add(px2, py2, z2 + tipZadjust);
              }

              phi1 = phi1 + dphi;
              phi2 = phi2 + dphi;
            } while ((v2 < len) && (v1 < len) && (phi1 < phiLast));

            if ((z2 + tipZadjust) < 0)
            {
              newPath.Add(px2, py2, 0.0);
            }


            if (Params.roundTrip && flag == false)
            {
              newPath.Reverse();
              flag = true;
            }
            else
            {
              flag = false;
            }
            file.Add(newPath);
            if (angle == endAR)
            {
              break;
            }
            angle = angle + stepover / len;
            if (angle > endAR)
            {
              angle = endAR;
            }
          } while (angle <= endAR);
          if (z <= targetDepth + depthIncrement)
          {
            stepover = stepoverFinishing;
          }
        } while (z > targetDepth);
      }
      else if (type == 4)
      {
        // type 4 -> Wedge
        kountP = 0;
        initKounts();

        // need these reversed
        v = new Vector2F(x1 - x2, y1 - y2);
        vunit = v.Unit();
        vnorm = vunit.Normal();

        z = 0; widthAdjust = 0.0; count = 0;
        if (insideEdge)
        {
          widthAdjust = toolDiameter / 2.0;
        }
        width = width - widthAdjust;
        do
        {
          kountP += 1;
          flag = true;

          z = z - depthIncrement;
          if (z < targetDepth)
          {
            z = targetDepth;
          }
          if (finalCutOnly)
          {
            z = targetDepth;
            stepover = stepoverFinishing;
          }

          // The ramp length shrinks with depth in proportion to z/targetDepth. Example: length 20,
          // depth −4, pass z −1 gives 5.
          double lenF = v.Length * Math.Abs(z) / Math.Abs(targetDepth);
          // Constant ramp angle of the wedge. The same tip compensation serves every pass at this
          // depth.
          double rampAngle = Math.Atan(Math.Abs(z) / lenF);

          // adjust for tip radius for ball and endmill - should do for vbit, but don't know what
          // router controller does with endmill type of cut (no depth benefit)
          double tipXadjust = 0.0;
          double tipZadjust = 0.0;

          if (toolType == 0)
          {
            // ball endmill has a radius, Xadjust has the x value to correct,
            // Z adjust has the z value to correct
            tipXadjust = (toolDiameter / 2.0) * Math.Sin(rampAngle);
            tipZadjust = -(toolDiameter / 2.0) * (1.0 - Math.Cos(rampAngle));
          }
          if (toolType == 1)
          {
            // endmill has NO radius, Xadjust has the x+half dia value to correct,
            // Z adjust has no z value to correct
            tipXadjust = toolDiameter / 2.0;
            tipZadjust = 0.0;
          }
          if (toolType == 2)
          {
            // v-cutter has NO radius, Xadjust has a zero value to correct,
            // Z adjust has no z value to correct
            tipXadjust = 0.0;
            tipZadjust = 0.0;
          }

          double n = widthAdjust;
          do
          {
            count += 1;
            progress = count * 100.0 / nCuts;
            setProgress(progress);
            Polyline newPath = new Polyline();
            addKounts();

            px1 = x2 + vunit.X * (lenF - tipXadjust) - vnorm.X * n;
            px2 = x2 - vunit.X * tipXadjust - vnorm.X * n;
            py1 = y2 + vunit.Y * (lenF - tipXadjust) - vnorm.Y * n;
            py2 = y2 - vunit.Y * tipXadjust - vnorm.Y * n;
            newPath.Add(px1, py1, 0.0 - tipZadjust);
            newPath.Add(px2, py2, z - tipZadjust);
            if (Params.roundTrip && flag == false)
            {
              newPath.Reverse();
              flag = true;
            }
            else
            {
              flag = false;
            }
            file.Add(newPath);
            if (n == width)
            {
              break;
            }
            n = n + stepover;
            if (n > width)
            {
              n = width;
            }
          } while (n <= width);
          if (z <= targetDepth + depthIncrement)
          {
            stepover = stepoverFinishing;
          }
        } while (z > targetDepth);
      }
      else if (type == 5)
      {
        // general shape, profile to follow defined by
        //       Pathtofollow if just an "Engrave Profile" operation
        //       x1,y1   if an 'Engrave from a Shape Vector (no Pathtofollow)

        // type 5 -> arbitrary shapes 
        //
        // check for nothing selected
        bool apath = false;
        if (Params.pathToFollow != null)
        {
          apath = true;
        }



        //
        // Start like type 4, wedge
        kountP = 0;
        initKounts();

        x1 = Params.px1;
        x2 = Params.px2;
        y1 = Params.py1;
        y2 = Params.py2;

        pathLen = 0.0;
        double apathEnd = 0.0;

        Point3F extLow = new Point3F();
        Point3F extHigh = new Point3F();

        Params.surfacePolyline.GetExtrema(ref extLow, ref extHigh);


        // need these to match and be reversed for a shape profile
        // if 'apath' is not true, same extremes for a descriptive blank
        // like type 4. If apath is true, extremes of the shape are needed for
        // the linear feed direction.
        if (Math.Abs(x1 - x2) < 0.001 && Math.Abs(y1 - y2) < 0.001)
        {
          v = new Vector2F(extLow.X - extHigh.X, extLow.Y - extHigh.Y);
        }
        else
        {
          v = new Vector2F(x1 - x2, y1 - y2);
        }

        vunit = v.Unit();
        vnorm = vunit.Normal();

        z = 0; widthAdjust = 0.0; count = 0;
        if (insideEdge)
        {
          widthAdjust = toolDiameter / 2.0;
        }

        concaveWarning = false;
        // The concave tolerance is 1/100 of accuracy and the zero tolerance is 1/100000 of it.
        // Example: accuracy 0.1 gives 0.001 and 0.000001.
        Params.concaveError = Params.accuracy / 100.0;
        Params.zeroError = Params.accuracy / 100000.0;

        // Calcuate path length for file path
        if (Params.pathToFollow != null)
        {
          if (Params.pathToFollow is Polyline)
          {
            apathEnd = ((Polyline)Params.pathToFollow).GetPerimeter();
          }
          else if (Params.pathToFollow is Arc)
          {
            // Arc and circle lengths come from the stored radius and angle span, not from the
            // entity. Example: radius 20 over 90° gives 20 · π/2 ≈ 31.4.
            apathEnd = Params.radius * (Params.toAngle - Params.fromAngle) * Math.PI / 180.0;

            Params.cx = ((Arc)Params.pathToFollow).Point.X;
            Params.cy = ((Arc)Params.pathToFollow).Point.Y;
          }
          else if (Params.pathToFollow is Circle)
          {
            apathEnd = Params.radius * (Params.toAngle - Params.fromAngle) * Math.PI / 180.0;

            Params.cx = ((Circle)Params.pathToFollow).Center.X;
            Params.cy = ((Circle)Params.pathToFollow).Center.Y;
          }

          pathLen = apathEnd;
        }
        // Recomputed here because pathLen is only known once the path to follow has been measured.
        // The earlier count is only a progress denominator.
        nCuts = numberOfCuts();

        width = width - widthAdjust;
        do
        {
          List<Polyline> zeroList = new List<Polyline>();

          kountP += 1;
          flag = true;

          z = z - depthIncrement;
          if (z < targetDepth)
          {
            z = targetDepth;
          }
          if (finalCutOnly)
          {
            z = targetDepth;
            stepover = stepoverFinishing;
          }

          // The profile is cloned and shifted so that its deepest point sits at the current pass
          // depth z. On the last pass the shift is zero. Params.surfacePolyline itself is never
          // changed.
          Polyline tmpPoly = (Polyline)Params.surfacePolyline.Clone();
          tmpPoly.Transform.Translate(0.0, 0.0, z - targetDepth);
          tmpPoly.ApplyTransformation();
          // The transform is reset after being applied, so the translation is not applied a second
          // time.
          tmpPoly.Transform.SetIdentity();

          // using linq, find the zero crossings and create a collection of
          // polylines that make up the teeth of the profile at zero.
          // zeroList is create on each calculation of new depth, rather than
          // created once and just deworked on each calculation

          Polyline[] pPolys = zeroCrossings(tmpPoly);
          Params.numRefPolys = 0;
          foreach (Polyline qp in pPolys)
          {
            Point3F ept = new Point3F();
            Point3F ept1 = new Point3F();
            Polyline pp = simplifyPolyline(qp);
            pp.GetExtrema(ref ept, ref ept1);

            // Only pieces lying wholly at or below Z = 0, and reaching at least zeroError below
            // it, are kept as cutting teeth. Pieces above the stock surface are dropped.
            if (ept.Z <= 0.0 && ept1.Z <= 0.0 && ept.Z <= -Params.zeroError)
            {
              zeroList.Add(pp);
              Params.numRefPolys++;
            }
          }

          double n = widthAdjust;
          double n1 = widthAdjust;
          // create final "spiral"
          do
          {
            count += 1;
            progress = count * 100.0 / nCuts;
            setProgress(progress);

            addKounts();

            List<Polyline> newPathArray = new List<Polyline>();

            // generate paths based on z-level cutter defined by polyline
            
            foreach (Polyline dpp in zeroList)
            {
              // need to generate a separate polyline with tool radius and Z compensation
              PolylineItemList polyPoints = dpp.Points;
              Polyline newPolyCut = new Polyline();
              debugcount = 0;
              int ptIndex = 0;   // points list index, per point we apply compensation

              if (polyPoints.Count > 1)
              {

                foreach (PolylineItem plItem in polyPoints)
                {
                  double pX = plItem.Point.X;
                  double pY = plItem.Point.Y;
                  double pZ = plItem.Point.Z;

                  double slopeA = 0;

                  // Params.pathToFollow is the selected path to follow, it has an x and y
                  // that need to be compared to the currently generated x and y.
                  // If the currently generated x,y does not match the selected x,y
                  // then the rectangular spiral code won't work. It returns a
                  // path that will work in conventional milling, where the path (which must
                  // be an Ellipse type of open object) can be skipped until the path
                  // X,Y points lies within the selected tool path and then be trimmed
                  // appropriately from that point onwards. THIS will not work in 
                  // climb milling, since the outside edge is then the FIRST point
                  // cut by the tool and the path will be messed up.

                  slopeA = getSlope(polyPoints, ptIndex);

                  double newX = 0.0, newY = 0.0;
                  double tipZadjust = 0.0;
                  double tipXadjust = 0.0;

                  if (toolType == 0)
                  {
                    // ball endmill has a radius, Xadjust has the x value to correct,
                    // Z adjust has the z value to correct
                    tipXadjust = -(toolDiameter / 2.0) * Math.Sin(slopeA);
                    tipZadjust = -(toolDiameter / 2.0) * (1.0 - Math.Cos(slopeA));


                    newX = tipXadjust * vunit.X;
                    newY = tipXadjust * vunit.Y;
                  }
                  if (toolType == 1)
                  {
                    // endmill has NO radius, Xadjust has the x+half dia value to correct,
                    // Z adjust has no z value to correct

                    if (Math.Abs(slopeA) > 0.0)
                    {
                      // A flat cutter is offset a full half-diameter toward the downhill side,
                      // using only the sign of the slope.
                      tipXadjust = -(toolDiameter / 2.0) * (slopeA / Math.Abs(slopeA));
                    }
                    else
                    {
                      tipXadjust = 0.0;
                    }

                    // The flat cutter is raised by r·|tan(slope)|, so its edge, not its centre,
                    // touches a sloped wall. Near vertical slopes this grows without bound.
                    tipZadjust = -(toolDiameter / 2.0) * Math.Abs(Math.Tan(slopeA));

                    newX = tipXadjust * vunit.X;
                    newY = tipXadjust * vunit.Y;
                  }
                  if (toolType == 2)
                  {
                    // v-cutter has NO radius, Xadjust has a zero value to correct,
                    // Z adjust has no z value to correct
                    tipXadjust = 0.0;
                    tipZadjust = 0.0;
                    newX = 0.0;
                    newY = 0.0;
                  }

                  pX = pX - vnorm.X * n - newX;
                  pY = pY - vnorm.Y * n - newY;
                  pZ = pZ + tipZadjust;


                  // apply the path to follow code here.
                  // save pX, pY, pZ somewhere since the points cannot be modified,
                  // then x2, y2 and z for the angle vector.
                  if (apath)
                  {
                    // Each compensated point is carried along the selected path by distance n1, so
                    // the cross-section sweeps along that path instead of the straight vector.
                    Vector2F tmpVec = pathDirection(pX, pY, n1, stepover);
                    
                    pX = pX + tmpVec.X;
                    pY = pY + tmpVec.Y;
                  }

                  newPolyCut.Add(pX, pY, pZ);

                  ptIndex++;
                }
              }

              newPathArray.Add(newPolyCut);

            }

            if (Params.roundTrip && flag == false)
            {
              // On alternate passes both the list order and each polyline are reversed, so
              // consecutive passes join end to start.
              newPathArray.Reverse();
              foreach (Polyline tpp in newPathArray)
              {
                tpp.Reverse();
                // Polylines with fewer than two points are dropped. They come from pieces whose
                // points were all compensated away.
                if (tpp.Points.Count > 1)
                {
                  file.Add(tpp);
                }
                // flag is set inside the loop, so with an empty list the next pass is not
                // reversed.
                flag = true;
              }
            }
            else
            {
              foreach (Polyline tpp in newPathArray)
              {
                if (tpp.Points.Count > 1)
                {
                  file.Add(tpp);
                }
              }
              flag = false;
            }


            // Without a path to follow, passes step across width. With one, they step along the
            // path length less widthAdjust. In each case the clamp makes the final pass land
            // exactly on the limit before the break.
            if ((n >= width && !apath) || (n1 >= (apathEnd - widthAdjust) && apath))
            {
              break;
            }

            // Do rectiliear path left to right for basic path (Type 4 mod), or
            // along the selected path when shape based path needed
            if (apath)
            {
              n1 = n1 + stepover;
              if (n1 > (apathEnd - widthAdjust))
              {
                n1 = (apathEnd - widthAdjust);
              }
            }
            else
            {
              n = n + stepover;
              if (n > width)
              {
                n = width;
              }
            }
    

          } while (n <= width || n1 <= apathEnd && apath);

          if (z <= targetDepth + depthIncrement)
          {
            stepover = stepoverFinishing;
          }
        } while (z > targetDepth);
        if (concaveWarning)
        {
          MessageBox.Show(TextTranslation.Translate("WARNING: The chosen tool diameter may be too large to follow profile accurately.\nMax error = ") + maxConcaveError);
        }
      }
      setProgress(0.0);
    }

    private Vector2F pathDirection(double cpx, double cpy, double d, double step)
    {
      // this code determines for any given point relative to the selected
      // file path, and the distance traveled along that path, what
      // the new target point should be, essentially making it clocked with
      // the path. This keeps the cutter on the required path, and retains
      // the distance between the native cutter location and the desired
      // requested file path (inside edge, outside edge, or on the path itself)

      // OG Path and the new target path MUST have zero values in the Z values.
      // This means that the current path being projected on is created by
      // performing a simple transform.Translate command to get the
      // working or flattened / sinewaved path to zero axis in Z.


      double tPeri = 0.0, offsetX = 0.0, distTraveled = 0.0;
      double newT = 0.0;
      Vector2F pWT = default(Vector2F);
      Polyline pathP = null;

      distTraveled = d;

      if (Params.pathToFollow is Polyline)
      {
        tPeri = ((Polyline)Params.pathToFollow).GetPerimeter();

        pathP = (Polyline)Params.pathToFollow;

        // don't allow a full closed circle, props up the code
        if (distTraveled >= tPeri)
        {
          distTraveled = tPeri - 0.01;
        }

        newT = distTraveled + step;
        if (newT > tPeri)
        {
          newT = tPeri;
        }

        // trail the path by one step
        // pX, pY, pZ of polyline point structure for actual cut point is
        // cpx, cpy, and cpz (cpz is unimportant, for now) in this function call

        Point3F p0x = (new Point3F(pathP.FirstPoint.X, pathP.FirstPoint.Y, 0.0));

        // get the new path first point at param t of "step", move target point to be clocked, determine
        // xform, apply xform
        // get the original path first point, compute vector V1
        // need to not just compute path, but also original path vector V1, 
        //   direction of projection vector, project on X&Y point cpx, cpy only, lock z
        // find path point at param d
        // project PE on path vector V1 & V2, determine a translation vector to get to 
        //   vector V2 that moves the path direction vector
        //   Need pWT, direction point path endpoint, because it sums the current cpx, cpy path along
        //   the CPLT (current path point) vector translated.

        Point3F poWT = pathP.GetParametricPoint(step / tPeri);
        Vector2F PE = new Vector2F(poWT.X - p0x.X, poWT.Y - p0x.Y);

        Point3F p0WT = pathP.GetParametricPoint(distTraveled / tPeri);
        Point3F p1WT = pathP.GetParametricPoint(newT / tPeri);

        // could do this inside xform function selected
        Vector2F v2 = new Vector2F(p1WT.X - p0WT.X, p1WT.Y - p0WT.Y);

        pWT = pathTrans(cpx, cpy, p0x, PE, p0WT, v2);

      }

      else if (Params.pathToFollow is Arc)
      {
        tPeri = Params.radius * (Params.toAngle - Params.fromAngle) * Math.PI / 180.0;

        // don't allow a full closed circle, props up the code
        if (distTraveled > tPeri)
        {
          distTraveled = tPeri;
        }

        double dp = Math.Sqrt((cpx - Params.cx) * (cpx - Params.cx) + (cpy - Params.cy) * (cpy - Params.cy));
        // Distance along the arc becomes an angle in radians past fromAngle. The point keeps its
        // radius dp from the centre, and the result is the offset to that rotated position.
        double db = distTraveled / Params.radius;
        offsetX = Params.cx + dp * Math.Cos(Params.fromAngle * Math.PI / 180.0 + db ) - cpx;
        double offsetY = Params.cy + dp * Math.Sin((Params.fromAngle * Math.PI / 180.0) + db) - cpy;
        pWT = new Vector2F(offsetX, offsetY);

      }
      else if (Params.pathToFollow is Circle)
      {
        tPeri = Params.radius * (Params.toAngle - Params.fromAngle) * Math.PI / 180.0;

        // don't allow a full closed circle, props up the code
        double dp = Math.Sqrt((cpx - Params.cx) * (cpx - Params.cx) + (cpy - Params.cy) * (cpy - Params.cy));

        if (distTraveled > tPeri)
        {
          distTraveled = tPeri;
        }

        double db = Params.fromAngle * Math.PI / 180.0 + distTraveled / Params.radius;
        // For circles the X term is subtracted, not added as for arcs, so the sweep runs in the
        // opposite X sense.
        offsetX = Params.cx - dp * Math.Cos(db) - cpx;
        double offsetY = Params.cy + dp * Math.Sin(db) - cpy;
        pWT = new Vector2F(offsetX, offsetY);
      }

      return pWT;
    }

    // Rotates object in XY plane
    private Vector2F pathTrans(double cpx, double cpy, Point3F pw0, Vector2F pathV0, Point3F pw1, Vector2F pathV1)
    {
      double angle1, angle2;

      // The angle is folded into [0, π), then snapped to 0 when the point lies left of pw0 at
      // about π. Opposite directions therefore give the same rotation.
      double newAngle = Math.Atan2((cpy - pw0.Y), (cpx - pw0.X));

      if (newAngle < 0.0)
      {
        newAngle = newAngle + Math.PI;
      }
      if (cpx < pw0.X)
      {
        if (Math.Abs(newAngle - Math.PI) < 0.01)
        {
          newAngle = newAngle - Math.PI;
        }
      }

      angle1 = Math.Atan2(pathV1.Y, pathV1.X);
      angle2 = -(Math.PI / 2.0 - angle1 + newAngle);


      double moveX = cpx + (pw1.X - pw0.X);
      double newX, newY;
      double moveY = cpy + (pw1.Y - pw0.Y);
      // Shifts the point by pw1 − pw0, rotates it by angle2 about pw1, and returns only the
      // displacement from the original point.
      newX = (moveX - pw1.X) * Math.Cos(angle2) - (moveY - pw1.Y) * Math.Sin(angle2) + pw1.X;
      newY = (moveX - pw1.X) * Math.Sin(angle2) + (moveY - pw1.Y) * Math.Cos(angle2) + pw1.Y;

      Vector2F result = new Vector2F(newX - cpx, newY - cpy);
      debugcount = debugcount + 1;
      return result;

    }

    private Polyline[] zeroCrossings(Polyline p)
    {
      List<Polyline> polylines = new List<Polyline>();

      double x1 = 0, x2 = 0, y1 = 0, y2 = 0, z1 = 0, z2 = 0;
      double newX, newY;
      PolylineItemList polyPoints = p.Points;
      Polyline np = new Polyline();

      for (int i = 0; i < p.Points.Count - 1; i++)
      {
        // for each segment check for crossing of Z = 0

        x1 = polyPoints[i].Point.X;
        y1 = polyPoints[i].Point.Y;
        z1 = polyPoints[i].Point.Z;

        x2 = polyPoints[i + 1].Point.X;
        y2 = polyPoints[i + 1].Point.Y;
        z2 = polyPoints[i + 1].Point.Z;

        np.Add(x1, y1, z1);

        // A segment lying on Z = 0 within zeroError closes the current piece without adding a
        // crossing point, so flat runs split the profile.
        if (Math.Abs(z1) < Params.zeroError && Math.Abs(z2) < Params.zeroError)
        {
          polylines.Add(np);
          np = new Polyline();
        }

        else if ((z1 < 0.0 && z2 >= 0.0) || (z1 > 0.0 && z2 <= 0.0))
        {
          // determine x on y = 0  with linear extrapolation // not good for some shapes
          // assume for now, linear
          if (Math.Abs(z2 - z1) > Params.zeroError )
          {
            // Linear interpolation to the Z = 0 crossing. Example: (0, z -1) to (2, z 1) crosses
            // at x = 0 - (-1)(2)/2 = 1.
            newX = x1 - z1 * (x2 - x1) / (z2 - z1);
            newY = y1 - z1 * (y2 - y1) / (z2 - z1);
            np.Add(newX, newY, 0.0);
            polylines.Add(np);
            np = new Polyline();
            np.Add(newX, newY, 0.0);
          }
        }
      }

      // The last point is appended after the loop because the loop only adds each segment's start
      // point. An empty polyline would index -1 here.
      x1 = polyPoints[p.Points.Count - 1].Point.X;
      y1 = polyPoints[p.Points.Count - 1].Point.Y;
      z1 = polyPoints[p.Points.Count - 1].Point.Z;
      np.Add(x1, y1, z1);
      polylines.Add(np);

      return polylines.ToArray();
    }
    
    private Polyline simplifyPolyline(Polyline p)
    {
      Polyline returnPolyLine = new Polyline();
      
      double[] x = new double[p.Points.Count];
      double[] y = new double[p.Points.Count];
      double[] z = new double[p.Points.Count];

      int k = 0;
      foreach (PolylineItem item in p.Points)
      {
        x[k] = item.Point.X;
        y[k] = item.Point.Y;
        z[k] = item.Point.Z;
        k++;
      }

      double distance;

      // first point is always in the list
      returnPolyLine.Add(x[0], y[0], z[0]);

      int prevPoint = 0;

      
      // all other points
      for (int i = 1; i < p.Points.Count; i++)
      { 

        distance = Math.Sqrt((x[prevPoint]-x[i])*(x[prevPoint] - x[i]) + (y[prevPoint]-y[i])*(y[prevPoint]-y[i]) + (z[prevPoint]-z[i])*(z[prevPoint] - z[i]));

        // A point is kept only once it is at least accuracy away from the last kept point. The
        // final point needs only a tenth of that, so the end of the profile is rarely lost. The
        // first point is always kept, so p must have at least one point.
        if ((distance >= Params.accuracy) || ((distance >= Params.accuracy / 10.0) && i == p.Points.Count - 1))
        {
          returnPolyLine.Add(x[i], y[i], z[i]);
          prevPoint = i;

        }
      }
      
      return returnPolyLine;
    }

    private Double getSlope(PolylineItemList points, int index)
    {
      double result = 0;

      Double x0, y0, z0, x1 = 0.0, y1, z1, x2, y2, z2;

      double zeroError = Params.zeroError;

      int cnt = points.Count;

      if (cnt < 2)
      {
        return 0.0;
      }
      // map index error? What it does is bring the -1 index error to 0, and the
      // overflow of Count = 20 to 19...
      if (index < 1)
      {
        x0 = points[0].Point.X;   // 0
        y0 = points[0].Point.Y;
        z0 = points[0].Point.Z;

        x1 = points[1].Point.X;   // 1
        y1 = points[1].Point.Y;
        z1 = points[1].Point.Z;

        if (Math.Abs(x0 - x1) < zeroError && Math.Abs(y0 - y1) < zeroError)
        {
          // Where two points share X,Y within zeroError, the run is scaled by 1/zeroError, so a
          // vertical step yields a slope whose atan approaches ±π/2.
          result = (1.0 / zeroError) * (z1 - z0);
        }
        else
        {
          result = (z1 - z0) / Math.Sqrt((x0 - x1) * (x0 - x1) + (y0 - y1) * (y0 - y1));
        }
      }
      else if (index >= (cnt - 1))
      {
        x0 = points[cnt - 2].Point.X;  // 19
        y0 = points[cnt - 2].Point.Y;
        z0 = points[cnt - 2].Point.Z;

        x1 = points[cnt - 1].Point.X;  // 20
        y1 = points[cnt - 1].Point.Y;
        z1 = points[cnt - 1].Point.Z;

        if (Math.Abs(x0 - x1) < zeroError && Math.Abs(y0 - y1) < zeroError)
        {
          result = (1.0 / zeroError) * (z1 - z0);
        }
        else
        {
          result = (z1 - z0) / Math.Sqrt((x0 - x1) * (x0 - x1) + (y0 - y1) * (y0 - y1));
        }
      }

      else
      {
        // average of the slopes on both sides
        x0 = points[index-1].Point.X;
        y0 = points[index-1].Point.Y;
        z0 = points[index-1].Point.Z;

        double x1b = points[index].Point.X;
        double y1b = points[index].Point.Y;
        double z1b = points[index].Point.Z;

        x2 = points[index+1].Point.X;
        y2 = points[index+1].Point.Y;
        z2 = points[index+1].Point.Z;

        double slopeA = 0.0;
        if (Math.Abs(x0 - x1b) < zeroError && Math.Abs(y0 - y1b) < zeroError)
        {
          slopeA = (1.0 / zeroError) * (z1b - z0);
        }
        else
        {
          slopeA = (z1b - z0) / (Math.Sqrt((x0 - x1b) * (x0 - x1b) + (y0 - y1b) * (y0 - y1b)));
        }
        double slopeB = 0.0;
        
        if (Math.Abs(x2 - x1b) < zeroError && Math.Abs(y2 - y1b) < zeroError)
        {
          slopeB = (1.0 / zeroError) * (z2 - z1b);
        }
        else
        {
          slopeB = (z2 - z1b) / (Math.Sqrt((x2 - x1b) * (x2 - x1b) + (y2 - y1b) * (y2 - y1b)));
        }

        // An interior point takes the mean of the slopes of its two neighbouring segments.
        result = (slopeA + slopeB) / 2.0;

        // Test for concavity - note we are getting bad control on the cut here if bad slopeA and slopeB readings were given
        // slopeA & slopeB are z/xy, so that x1-x0 and x2-x1 tells us the concavity
        if (slopeB > slopeA && Params.toolType == 0)
        {
          // need <= 180 degrees here to avoid huge touchoff error, if we exceed the limit of the concave area
          double abError = ((Params.toolDiameter / 2.0) * (1.0 - Math.Cos(Math.Atan(slopeB) - Math.Atan(slopeA))));
          if (abError > Params.concaveError)
          {
            concaveWarning = true;
            if (abError > maxConcaveError)
            {
              maxConcaveError = abError;
            }
          }
        }
        
      }

   
      // Returns an angle in radians, in (−π/2, π/2), taken from the rise-over-run slope.
      return Math.Atan(result);
    }

    private Polyline[] getPolys(Polyline poly, Point2F[] points)
    {
      int nlp = poly.Points.Count;
      int nip = points.Count();
      List<Polyline> newPolyList = new List<Polyline>();
      
      // create arrays of Zerocrossing angle polyline values
      double[] lpx = new double[nlp];
      double[] lpy = new double[nlp];
      double[] lpz = new double[nlp];
      int i = 0;
      
      int j = 0;
      int k = 0; 
      foreach (PolylineItem o in poly.Points)
      {
        lpx[i] = o.Point.X;
        lpy[i] = o.Point.Y;
        lpz[i] = o.Point.Z;

        i++;
      }

      i = 0;
      // The output always starts with the first input point. Each hit of a crossing point inside a
      // segment's X,Y box (within aZero) ends one piece and starts the next at that point.
      Point3F nullPoint = new Point3F(lpx[0], lpy[0], lpz[0]);
      Polyline np;
      np = new Polyline();
      np.Add(nullPoint);


      try
      {
        for (j = 0; j < nlp - 1; j++)
        {
          for (k = 0; k < nip; k++)
          {
            double aZero = 0.0001;    // may be tighter due to commands in the code generated (round OOR to zero)
            double minByTest = 0.01;   // lines which are short create bad z values. Skip these lines and
                                       // due to rounding of very short lines, we will see a duplicate ending

            Point2F tempPt = points[k];
            // Segments shorter than minByTest are not tested for crossings, because very short
            // lines gave bad Z values.
            if (Math.Sqrt((lpx[j] - lpx[j + 1]) * (lpx[j] - lpx[j + 1]) + (lpy[j] - lpy[j + 1]) * (lpy[j] - lpy[j + 1])) > minByTest)
            {
              if (((tempPt.X >= lpx[j] - aZero) && (tempPt.X <= lpx[j + 1] + aZero) && (tempPt.Y >= lpy[j] - aZero) && (tempPt.Y <= lpy[j + 1] + aZero)) ||
              ((tempPt.X >= lpx[j + 1] - aZero) && (tempPt.X <= lpx[j] + aZero) && (tempPt.Y >= lpy[j + 1] - aZero) && (tempPt.Y <= lpy[j] + aZero)))
              {
                // we made a section along the polyline being cut

                np.Add(tempPt.X, tempPt.Y, 0.0);
                newPolyList.Add(np);
                i++;
                np = new Polyline();
                np.Add(tempPt.X, tempPt.Y, 0.0);
              }
            }
          }
          np.Add(lpx[j + 1], lpy[j + 1], lpz[j + 1]);
        }
        newPolyList.Add(np);
      }
      catch (Exception ex)
      {
        System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);

        MessageBox.Show("ERROR: " + ex.ToString() + "\ni=" + i + "   j=" + j + "  k=" + k + "  npp=" + nlp + "  np=" + nip + "\nAt Line:" + st.GetFrame(0).GetFileLineNumber());
      }

      // create the polylines for zero found
      Polyline[] returnPolys = new Polyline[newPolyList.Count()];
      i = 0;
      foreach (Polyline pl in newPolyList)
      {
        returnPolys[i] = pl;
        i++;
      }



      return returnPolys;

    }

    private void displayData(double[] px, double[] py, double[] pz, Point2F[] points)
    {
      // data dump for plugin debugging
      string lp = "";
      string zC = "";
      int i = 0;
      for (i = 0; i < px.Count(); i++)
      {
        lp = lp + px[i].ToString() + ", " + py[i].ToString() + ", " + pz[i].ToString() + "\n";
      }
      for (i = 0; i < points.Count(); i++)
      {
        zC = zC + points[i].X.ToString() + ", " + points[i].Y.ToString() + "\n";
      }
      MessageBox.Show("poly points:\n" + lp + "\ninter points:\n" + zC);
    }

    private Polyline cleanPoly(Polyline p)
    {
      // data checking of polyliens from file selected
      double z1, z2, z3, x, y, z;
      Polyline retPoly = new Polyline();   // should not be p, must be a new copy

      // Polylines with fewer than two segments are returned as the same instance, not a copy.
      if (p.NumSegments < 2)
      {
        return p;
      }

      PolylineItemList pl = p.Points;

      int numSegments = pl.Count;
      double[] lpx = new double[pl.Count];
      double[] lpy = new double[pl.Count];
      double[] lpz = new double[pl.Count];
      double[] lpBulge = new double[pl.Count];

      int i = 0;
      foreach (PolylineItem o in pl)
      {
        lpx[i] = o.Point.X;
        lpy[i] = o.Point.Y;
        lpz[i] = o.Point.Z;
        lpBulge[i] = o.Bulge;

        i++;
      }


      if (numSegments > 25)
      {

        z1 = Math.Sqrt(lpx[0] * lpx[0] + lpy[0] * lpy[0]);
        z2 = Math.Sqrt(lpx[1] * lpx[1] + lpy[1] * lpy[1]);
        z3 = Math.Sqrt(lpx[2] * lpx[2] + lpy[2] * lpy[2]);
        x = lpz[0];
        y = lpz[1];
        z = lpz[2];
        // Extrapolates the end Z linearly from the two neighbouring points, using their distance
        // from the origin as the abscissa. This runs only on profiles with more than 25 points.
        x = y - (z - y) * (z2 - z1) / (z3 - z2);

        lpz[0] = x;

      }

      if (numSegments > 25)
      {

        z1 = Math.Sqrt(lpx[numSegments - 2] * lpx[numSegments - 2] + lpy[numSegments - 2] * lpy[numSegments - 2]);
        z2 = Math.Sqrt(lpx[numSegments - 3] * lpx[numSegments - 3] + lpy[numSegments - 3] * lpy[numSegments - 3]);
        z3 = Math.Sqrt(lpx[numSegments - 4] * lpx[numSegments - 4] + lpy[numSegments - 4] * lpy[numSegments - 4]);
        x = lpz[numSegments - 2];
        y = lpz[numSegments - 3];
        z = lpz[numSegments - 4];
        x = y - (z - y) * (z2 - z1) / (z3 - z2);

        lpz[numSegments - 2] = x;
      }

      if (numSegments > 25)
      {


        z1 = Math.Sqrt(lpx[numSegments - 1] * lpx[numSegments - 1] + lpy[numSegments - 1] * lpy[numSegments - 1]);
        z2 = Math.Sqrt(lpx[numSegments - 2] * lpx[numSegments - 2] + lpy[numSegments - 2] * lpy[numSegments - 2]);
        z3 = Math.Sqrt(lpx[numSegments - 3] * lpx[numSegments - 3] + lpy[numSegments - 3] * lpy[numSegments - 3]);
        x = lpz[numSegments - 1];
        y = lpz[numSegments - 2];
        z = lpz[numSegments - 3];
        x = y - (z - y) * (z2 - z1) / (z3 - z2);

        lpz[numSegments - 1] = x;

      }


      for (int k = 0; k < numSegments; k++)
      {
        retPoly.Add(lpx[k], lpy[k], lpz[k], lpBulge[k]);
      }

      return retPoly;

    }

    private void createMOP()
    {
      // Engraves every entity on the active layer, which is the new path layer set earlier.
      MOPEngrave mop = new MOPEngrave(file, file.ActiveLayer.Entities.ToArray());


      mop.Style = "engrave";
      mop.Name = TextTranslation.Translate("Engrave ") + layerName;
      if (finalCutOnly)
      {
        mop.Name = TextTranslation.Translate("Engrave ") + layerName + TextTranslation.Translate(" - Finishing");
      }
      string inputName = mop.Name;

      bool nameInUse = true;
      int tries = 0;
      // At most five names are tried. After that the last suffix is used even if it still clashes.
      while (nameInUse && tries < 5)
      {
        tries++;
        nameInUse = MOPexists(inputName);
        if (nameInUse)
        {
          inputName = mop.Name + "-" + tries;
        }
      }
      mop.Name = inputName;
      CamBam.Values.CBValue<double> dia = mop.ToolDiameter;
      dia.SetValue(toolDiameter);
      mop.ToolDiameter = dia;

      int toolTypeMOP = 0;

      // Maps the plug-in cutter index onto ToolProfiles values: 0 to 2, 1 to 1, and 2 to 4. Any
      // other index stays 0.
      if (toolType == 0)
      {
        toolTypeMOP = 2;
      }
      else if (toolType == 1)
      {
        toolTypeMOP = 1;
      }
      else if (toolType == 2)
      {
        toolTypeMOP = 4;
      }

      CamBam.Values.CBValue<ToolProfiles> toolProfile = mop.ToolProfile;
      toolProfile.SetValue(toolTypeMOP);
      mop.ToolProfile = toolProfile;
      CamBam.Values.CBValue<double> incr = mop.DepthIncrement;

      // Depth and increment are zero because every pass already carries its Z in the geometry.
      incr.SetValue(0.0);
      mop.DepthIncrement = incr;
      CamBam.Values.CBValue<double> targ = mop.TargetDepth;
      targ.SetValue(0.0);
      mop.TargetDepth = targ;
      CamBam.Values.CBValue<OptimisationModes> optMode = mop.OptimisationMode;
      // Optimisation is off, so the plug-in's pass order and round-trip direction are kept.
      optMode.SetValue(OptimisationModes.None);
      mop.OptimisationMode = optMode;

      CamBamUI.MainUI.InsertMOP(mop);

      if (createCode)
      {
        CAMUtils.GenerateGCodeOutput(view);
      }

    }
    private bool MOPexists(string name)
    {
      bool rv = false;

      // Ensures an active part exists before reading its machining operations.
      CamBamUI.MainUI.CADFileTree.CADFile.EnsureActivePart(false);
      MachineOps mops = CamBamUI.MainUI.CADFileTree.CADFile.ActivePart.MachineOps;

      foreach (MachineOp mop in mops)
      {
        if (mop.Name.Equals(name))
        {
          rv = true;

        }
      }


      return rv;

    }
  }
}
