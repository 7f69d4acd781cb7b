/*
 * Shared settings and helpers for the HPC task processes: enums for language, environment and job
 * type, a bag of per-task settings, and helpers for job folders, seeds and once-per-job work. The
 * input and output roots live in two static fields. Init sets them from the working directory, or
 * ReadEnv sets them from a key=value file. The per-job folder getters and RunGlobalAction rely on
 * one of these having run first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace HPCShared
{
  public enum HPCLang
  {
    English,
    Chinese,
    Japanese
  }

  public enum HPCEnvironment
  {
    ENGR
  }

  public enum JobTypes
  {
    None,
    Global,
    Hammer,
    Tolerance,
    NSCRT
  }

  public class ZOSTaskData
  {
    public int TotalTasks { get; set; }
    public int TaskNumber { get; set; }
    public int NumCores { get; set; }
    public bool UseACIS { get; set; }
    public int TaskTime { get; set; }
    public bool UseDLS { get; set; }
    public int NumMC { get; set; }
    public bool UsePolarization { get; set; }
    public bool SplitRays { get; set; }
    public bool ScatterRays { get; set; }
    public bool IgnoreErrors { get; set; }
    public double RaysMult { get; set; }
    public int NumberToFactor { get; set; }
  }

  public static class HPCUtilities
  {
    static string InputFolder;
    static string OutputFolder;

    public static void Init(HPCEnvironment env)
    {
      InputFolder = Path.Combine(Directory.GetCurrentDirectory(), "Input");
      OutputFolder = Path.Combine(Directory.GetCurrentDirectory(), "Output");
    }

    public static void ReadEnv(string envFile)
    {
      foreach (var line in File.ReadAllLines(envFile))
      {
        // Splitting at the first '=' only keeps any further '=' in the value. Keys other than the
        // two are skipped, and a repeated key keeps its last value.
        var parts = line.Split(new[] { '=' }, 2);
        if (parts[0].Trim() == "InputFolder")
          InputFolder = parts[1].Trim();
        else if (parts[0].Trim() == "OutputFolder")
          OutputFolder = parts[1].Trim();
      }
    }

    public static string GetInputFolder(string jobId)
    {
      // Unlike GetOutputFolder, this only builds the path and does not create the folder.
      return Path.Combine(InputFolder, jobId);
    }

    public static string GetOutputFolder(string jobId)
    {
      var folder = Path.Combine(OutputFolder, jobId);
      // CreateDirectory does nothing if the folder exists, so each call returns the same ready
      // folder.
      Directory.CreateDirectory(folder);
      return folder;
    }

    public static int GetRandomSeed(byte[] data)
    {
      // The first four bytes of the SHA-256 hash are read as an int, and the sign bit is masked
      // off, so the seed lies in 0..int.MaxValue. The same bytes always give the same seed, in
      // every task process.
      return BitConverter.ToInt32(SHA256.HashData(data), 0) & int.MaxValue;
    }

    /// <summary>
    ///   Runs the action once per job across all its task processes; the others get its kept result.
    /// </summary>
    public static string RunGlobalAction(string jobId, string name, Func<string> action)
    {
      var folder = GetOutputFolder(jobId);
      var lockFile = Path.Combine(folder, name + ".lock");
      var resultFile = Path.Combine(folder, name + ".txt");

      FileStream lockStream = null;
      while (lockStream == null)
      {
        try
        {
          // FileShare.None makes the open exclusive, so every other process or thread gets an
          // IOException and retries every 100 ms. The lock is the open handle, not the file's
          // existence, and the file stays on disk afterwards.
          lockStream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
          Thread.Sleep(100);
        }
      }

      using (lockStream)
      {
        // The first holder writes the result, and later holders find the file and only read it.
        // Because action() runs before anything is written, a throwing action leaves no result
        // file, and the next waiter runs the action itself.
        if (!File.Exists(resultFile))
          File.WriteAllText(resultFile, action());
        return File.ReadAllText(resultFile);
      }
    }
  }
}
