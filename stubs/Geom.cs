// A stand-in for the host's API (CamBam.Geom): the geometry types that the plug-in calls.
using System;

namespace CamBam.Geom
{
  public struct Point3F
  {
    public double X, Y, Z;

    public Point3F(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }
  }

  public struct Point2F
  {
    public double X, Y;

    public Point2F(double x, double y)
    {
      X = x;
      Y = y;
    }
  }

  public struct Vector2F
  {
    public double X, Y;

    public Vector2F(double x, double y)
    {
      X = x;
      Y = y;
    }

    public double Length
    {
      get { return Math.Sqrt(X * X + Y * Y); }
    }

    public Vector2F Unit()
    {
      return new Vector2F(X / Length, Y / Length);
    }

    // The perpendicular a quarter turn counter-clockwise.
    public Vector2F Normal()
    {
      return new Vector2F(-Y, X);
    }
  }

  /// <summary>
  /// An entity's transform. The plug-in only ever translates, so the stand-in keeps the
  /// translation that SetIdentity and Translate compose.
  /// </summary>
  public class Matrix4x4F
  {
    double dx, dy, dz;

    public void SetIdentity()
    {
      dx = dy = dz = 0;
    }

    public void Translate(double x, double y, double z)
    {
      dx += x;
      dy += y;
      dz += z;
    }

    internal Point3F Apply(Point3F p)
    {
      return new Point3F(p.X + dx, p.Y + dy, p.Z + dz);
    }

    internal Matrix4x4F Copy()
    {
      return (Matrix4x4F)MemberwiseClone();
    }
  }
}
