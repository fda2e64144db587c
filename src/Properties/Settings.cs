/*
 * Keeps the plug-in's values between runs through ApplicationSettingsBase. Each property reads and
 * writes the indexer under its own name, and when nothing is stored yet the DefaultSettingValue
 * string is converted to the property's type. One shared, synchronized instance is reached through
 * Default.
 */
using System.Configuration;

namespace CurvedSurfacePlugin.Properties
{
  /// <summary>
  /// The user-scoped settings kept between runs; each default equals the initial value of its Params
  /// field.
  /// </summary>
  internal sealed class Settings : ApplicationSettingsBase
  {
    /// <summary>
    /// Synchronized wraps the single instance so that reads and writes through Default are
    /// serialized across threads.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// Each indexer key must match its property name exactly; an unknown key throws
    /// SettingsPropertyNotFoundException at run time.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("False")]
    public bool restoreDefaults
    {
      get { return (bool)this["restoreDefaults"]; }
      set { this["restoreDefaults"] = value; }
    }

    /// <summary>
    /// -1 is the dialog's sign that no surface type has been chosen yet, since it restores only
    /// values of 0 or more.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("-1")]
    public int type
    {
      get { return (int)this["type"]; }
      set { this["type"] = value; }
    }

    /// <summary>
    /// -1 is the same value the dialog receives for an empty selection.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("-1")]
    public int seedType
    {
      get { return (int)this["seedType"]; }
      set { this["seedType"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int outputFileType
    {
      get { return (int)this["outputFileType"]; }
      set { this["outputFileType"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("0")]
    public int currentUnits
    {
      get { return (int)this["currentUnits"]; }
      set { this["currentUnits"] = value; }
    }

    /// <summary>
    /// A double default is written as text and converted when first read.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0.5")]
    public double accuracy
    {
      get { return (double)this["accuracy"]; }
      set { this["accuracy"] = value; }
    }

    /// <summary>
    /// The profile case overwrites this with the profile's lowest Z before the dialog shows it.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("-1")]
    public double targetDepth
    {
      get { return (double)this["targetDepth"]; }
      set { this["targetDepth"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("1")]
    public double depthIncrement
    {
      get { return (double)this["depthIncrement"]; }
      set { this["depthIncrement"] = value; }
    }

    /// <summary>
    /// The starting stepover of 3 is less than the starting tool diameter of 5.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("3")]
    public double stepover
    {
      get { return (double)this["stepover"]; }
      set { this["stepover"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("1")]
    public double stepoverFinishing
    {
      get { return (double)this["stepoverFinishing"]; }
      set { this["stepoverFinishing"] = value; }
    }

    /// <summary>
    /// This is the only boolean setting whose default is True.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("True")]
    public bool roundTrip
    {
      get { return (bool)this["roundTrip"]; }
      set { this["roundTrip"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("5")]
    public double toolDiameter
    {
      get { return (double)this["toolDiameter"]; }
      set { this["toolDiameter"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("0")]
    public double fromAngle
    {
      get { return (double)this["fromAngle"]; }
      set { this["fromAngle"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("0")]
    public double width
    {
      get { return (double)this["width"]; }
      set { this["width"] = value; }
    }

    /// <summary>
    /// With fromAngle 0 this covers a full turn, the same range seedRound gives a circle.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("360")]
    public double toAngle
    {
      get { return (double)this["toAngle"]; }
      set { this["toAngle"] = value; }
    }

    /// <summary>
    /// An item index: 0 is Entire in the dialog's list.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public int cutSection
    {
      get { return (int)this["cutSection"]; }
      set { this["cutSection"] = value; }
    }

    /// <summary>
    /// An item index: 0 is Ball nose in the dialog's list.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("0")]
    public int toolType
    {
      get { return (int)this["toolType"]; }
      set { this["toolType"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool insideEdge
    {
      get { return (bool)this["insideEdge"]; }
      set { this["insideEdge"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool finalCutOnly
    {
      get { return (bool)this["finalCutOnly"]; }
      set { this["finalCutOnly"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool addMOP
    {
      get { return (bool)this["addMOP"]; }
      set { this["addMOP"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool createCode
    {
      get { return (bool)this["createCode"]; }
      set { this["createCode"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool showStats
    {
      get { return (bool)this["showStats"]; }
      set { this["showStats"] = value; }
    }

    [UserScopedSetting, DefaultSettingValue("")]
    public string pathName
    {
      get { return (string)this["pathName"]; }
      set { this["pathName"] = value; }
    }
  }
}
