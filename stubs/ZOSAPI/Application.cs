// Stand-in for OpticStudio's ZOS-API (OpticStudio can't be had here): the application, its
// connection, preferences, the optical system with its plain-text lens file, and the NCE.
// The licence check always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZOSAPI.Editors.NCE;
using ZOSAPI.Preferences;
using ZOSAPI.Tools;

namespace ZOSAPI_NetHelper
{
  public static class ZOSAPI_Initializer
  {
    /// <summary>
    /// This stub ignores zemaxDirectory and always reports success. The real helper returns false
    /// when it cannot locate an OpticStudio installation.
    /// </summary>
    public static bool Initialize(string zemaxDirectory)
    {
      return true;
    }
  }
}

namespace ZOSAPI
{
  public enum SystemType
  {
    Sequential,
    Nonsequential
  }

  public interface IZOSAPI_Application
  {
    bool IsValidLicenseForAPI { get; }
    OpticalSystem PrimarySystem { get; }
    ApplicationPreferences Preferences { get; }
    string RunCommand(string command);
    void CloseApplication();
  }

  public class ZOSAPI_Connection
  {
    readonly Dictionary<string, string> settings = new Dictionary<string, string>();

    public string PreferencesFile { get; set; }

    public void SetConfigSetting(string key, string value)
    {
      settings[key] = value;
    }

    public IZOSAPI_Application CreateNewApplication()
    {
      return new ZOSAPI_Application();
    }
  }

  class ZOSAPI_Application : IZOSAPI_Application
  {
    public bool IsValidLicenseForAPI
    {
      get { return false; }
    }

    public OpticalSystem PrimarySystem { get; } = new OpticalSystem();
    public ApplicationPreferences Preferences { get; } = new ApplicationPreferences();

    public string RunCommand(string command)
    {
      if (command == "Enable_ACIS")
        return "True";
      if (command == "Disable_ACIS")
        return "False";
      return string.Empty;
    }

    /// <summary>
    /// This does nothing in the stub, while OpticStudio's CloseApplication shuts down the
    /// application the connection started.
    /// </summary>
    public void CloseApplication()
    {
    }
  }

  /// <summary>
  ///   Lens file, one line each: MODE Sequential|Nonsequential, MF value, OBJ ObjectType Par1 Par2 Par3 ...
  /// </summary>
  public class OpticalSystem
  {
    public OpticalSystem()
    {
      Tools = new SystemTools { System = this };
      New(false);
    }

    public string SystemFile { get; private set; }
    public SystemType Mode { get; private set; }
    public NonSeqEditor NCE { get; private set; }
    public SystemTools Tools { get; private set; }
    internal string MeritFunction;

    public void New(bool saveIfNeeded)
    {
      SystemFile = string.Empty;
      Mode = SystemType.Sequential;
      MeritFunction = "0";
      NCE = new NonSeqEditor();
    }

    public void LoadFile(string file, bool saveIfNeeded)
    {
      New(saveIfNeeded);
      foreach (var line in File.ReadAllLines(file))
      {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2)
          continue;
        if (words[0] == "MODE")
          Mode = (SystemType)Enum.Parse(typeof(SystemType), words[1]);
        else if (words[0] == "MF")
          MeritFunction = words[1];
        else if (words[0] == "OBJ")
          NCE.Objects.Add(new NCERow
          {
            Type = (ObjectType)Enum.Parse(typeof(ObjectType), words[1]),
            Pars = words.Skip(2).ToList()
          });
      }
      SystemFile = file;
    }

    public void Save()
    {
      var lines = new List<string> { "MODE " + Mode, "MF " + MeritFunction };
      foreach (var obj in NCE.Objects)
        lines.Add(string.Format("OBJ {0} {1}", obj.Type, string.Join(" ", obj.Pars)));
      File.WriteAllLines(SystemFile, lines);
    }
  }
}

namespace ZOSAPI.Preferences
{
  public enum LanguageType
  {
    English,
    Chinese,
    Japanese
  }

  public class ApplicationPreferences
  {
    public GeneralPreferences General { get; } = new GeneralPreferences();
  }

  public class GeneralPreferences
  {
    public LanguageType Language { get; set; }
  }
}

namespace ZOSAPI.Editors.NCE
{
  public enum ObjectType
  {
    SourcePoint,
    SourceRectangle,
    StandardLens,
    DetectorColor,
    DetectorPolar,
    DetectorRectangle,
    DetectorVolume
  }

  public enum ObjectColumn
  {
    Par1,
    Par2,
    Par3
  }

  public class NonSeqEditor
  {
    internal List<NCERow> Objects = new List<NCERow>();

    public int NumberOfObjects
    {
      get { return Objects.Count; }
    }

    public NCERow GetObjectAt(int row)
    {
      return Objects[row - 1];
    }

    public void SaveDetector(int row, string file)
    {
      File.WriteAllText(file, GetObjectAt(row).Result);
    }
  }

  public class NCERow
  {
    internal List<string> Pars;
    internal string Result;

    public ObjectType Type { get; internal set; }

    public ObjectCell GetObjectCell(ObjectColumn column)
    {
      return new ObjectCell { Pars = Pars, Index = (int)column };
    }
  }

  public class ObjectCell
  {
    internal List<string> Pars;
    internal int Index;

    public string Value
    {
      get { return Pars[Index]; }
      set { Pars[Index] = value; }
    }

    public double DoubleValue
    {
      get { return double.Parse(Value); }
      set { Value = value.ToString("g16"); }
    }
  }
}
