// Stand-in for OpticStudio's ZOS-API (OpticStudio can't be had here): the system tools, ZAR
// restore, global and Hammer optimizers, NSC ray trace and Monte Carlo tolerancing.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZOSAPI.Editors.NCE;
using ZOSAPI.Tools.General;
using ZOSAPI.Tools.Optimization;
using ZOSAPI.Tools.RayTrace;
using ZOSAPI.Tools.Tolerancing;

namespace ZOSAPI.Tools
{
  public class Tool
  {
    internal OpticalSystem System;

    /// <summary>
    /// This does nothing in the stub. In OpticStudio, Close releases the tool, and another tool can
    /// only be opened once the open one is closed.
    /// </summary>
    public void Close()
    {
    }
  }

  public class SystemTools
  {
    internal OpticalSystem System;

    public RestoreZAR OpenRestoreZAR()
    {
      return new RestoreZAR { System = System };
    }

    public GlobalOptimizer OpenGlobalOptimization()
    {
      return new GlobalOptimizer { System = System };
    }

    public HammerOptimizer OpenHammerOptimization()
    {
      return new HammerOptimizer { System = System };
    }

    public NSCRayTrace OpenNSCRayTrace()
    {
      return new NSCRayTrace { System = System };
    }

    public TolerancingTool OpenTolerancing()
    {
      return new TolerancingTool { System = System };
    }
  }
}

namespace ZOSAPI.Tools.General
{
  /// <summary>
  ///   A ZAR is a zip archive: every entry is extracted and its lens file loaded.
  /// </summary>
  public class RestoreZAR : Tool
  {
    string zarFile;
    string outputFolder;
    bool overwrite;

    public void SetFileName(string fileName)
    {
      zarFile = fileName;
    }

    public void SetFilesAllOverwrite()
    {
      overwrite = true;
    }

    public void SetOutputFolder(string folder)
    {
      outputFolder = folder;
    }

    public void RunAndWaitForCompletion()
    {
      using (var zar = ZipFile.OpenRead(zarFile))
      {
        zar.ExtractToDirectory(outputFolder, overwrite);
        var lens = zar.Entries.First(e => e.FullName.EndsWith(".zmx", StringComparison.OrdinalIgnoreCase));
        System.LoadFile(Path.Combine(outputFolder, lens.FullName), false);
      }
    }
  }
}

namespace ZOSAPI.Tools.Optimization
{
  public enum OptimizationSaveCount
  {
    Save_10
  }

  public enum OptimizationAlgorithm
  {
    DampedLeastSquares,
    OrthogonalDescent
  }

  /// <summary>
  ///   Evaluates the loaded system and leaves it as it is.
  /// </summary>
  public class Optimizer : Tool
  {
    protected double MeritFunction;

    public int NumberOfCores { get; set; }
    public OptimizationAlgorithm Algorithm { get; set; }
    public int Systems { get; private set; }

    /// <summary>
    /// This returns at once after reading the MF value and leaves the system unchanged.
    /// OpticStudio's optimizer instead runs in the background until cancelled, so here the empty
    /// Cancel and WaitForCompletion have nothing to stop or wait for.
    /// </summary>
    public void Run()
    {
      Console.Error.WriteLine(string.Format("{0}: {1} cores, {2}", GetType().Name, NumberOfCores, Algorithm));
      MeritFunction = double.Parse(System.MeritFunction);
      ++Systems;
    }

    public void Cancel()
    {
    }

    public void WaitForCompletion()
    {
    }
  }

  public class GlobalOptimizer : Optimizer
  {
    public OptimizationSaveCount NumberToSave { get; set; }

    public double CurrentMeritFunction01
    {
      get { return MeritFunction; }
    }
  }

  public class HammerOptimizer : Optimizer
  {
    public double CurrentMeritFunction
    {
      get { return MeritFunction; }
    }
  }
}

namespace ZOSAPI.Tools.RayTrace
{
  /// <summary>
  ///   Gives each detector the summed power (Par3) and rays (Par2) of the sources, with the seed and task.
  /// </summary>
  public class NSCRayTrace : Tool
  {
    int seed;
    int task;

    public int NumberOfCores { get; set; }
    public bool AutoUpdate { get; set; }
    public string Filter { get; set; }
    public bool SaveRays { get; set; }
    public bool UsePolarization { get; set; }
    public bool SplitNSCRays { get; set; }
    public bool ScatterNSCRays { get; set; }
    public bool IgnoreErrors { get; set; }
    public double DeadRayErrors { get; private set; }
    public double DeadRayThreshold { get; private set; }

    public void SetPartialRTMode(int randomSeed, int taskNumber)
    {
      seed = randomSeed;
      task = taskNumber;
    }

    /// <summary>
    /// The core, polarization, split, scatter and ignore-errors settings are not read here, and
    /// DeadRayErrors and DeadRayThreshold stay zero, unlike OpticStudio's trace.
    /// </summary>
    public void RunAndWaitForCompletion()
    {
      var objects = System.NCE.Objects;
      var sources = objects.Where(o => o.Type.ToString().StartsWith("Source")).ToList();
      var power = sources.Sum(o => o.GetObjectCell(ObjectColumn.Par3).DoubleValue);
      var rays = sources.Sum(o => o.GetObjectCell(ObjectColumn.Par2).DoubleValue);
      foreach (var obj in objects.Where(o => o.Type.ToString().StartsWith("Detector")))
        obj.Result = string.Format("Power {0}\nRays {1}\nSeed {2}\nTask {3}\n", power, rays, seed, task);
    }
  }
}

namespace ZOSAPI.Tools.Tolerancing
{
  public enum SetupModes
  {
    SkipSensitivity
  }

  /// <summary>
  ///   Writes best and worst (copies of the loaded lens) and the tol data beside the lens file.
  /// </summary>
  public class TolerancingTool : Tool
  {
    string tolerances;
    int setupCore;

    public SetupModes SetupMode { get; set; }
    public bool OpenDataViewer { get; set; }
    public bool SaveTolDataFile { get; set; }
    public bool UseDataRetention { get; set; }
    public string TolDataFile { get; set; }
    public int NumberOfRuns { get; set; }
    public int NumberToSave { get; set; }
    public bool IsSaveBestWorstUsed { get; set; }
    public bool IsOverlayGraphicsUsed { get; set; }
    public string OutputFile { get; set; }

    public string ResultFilename
    {
      get { return OutputFile; }
    }

    public int SetupCore
    {
      get { return setupCore; }
      set { setupCore = Math.Max(0, Math.Min(value, Environment.ProcessorCount - 1)); }
    }

    public string GetSetupCoreAt(int index)
    {
      return (index + 1).ToString();
    }

    public void Load(string topFile)
    {
      tolerances = File.ReadAllText(topFile);
    }

    public void SetPartialMCTMode()
    {
    }

    public void RunAndWaitForCompletion()
    {
      var lensFile = System.SystemFile;
      var folder = Path.GetDirectoryName(lensFile);
      if (IsSaveBestWorstUsed)
      {
        File.Copy(lensFile, Path.Combine(folder, "MC_BEST.ZMX"), true);
        File.Copy(lensFile, Path.Combine(folder, "MC_WORST.ZMX"), true);
      }
      if (SaveTolDataFile)
        File.WriteAllText(Path.Combine(folder, TolDataFile), string.Format("RUNS {0}\n{1}", NumberOfRuns, tolerances));
    }
  }
}
