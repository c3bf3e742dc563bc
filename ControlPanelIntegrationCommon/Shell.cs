using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ControlPanelIntegrationCommon
{
  public static class Shell
  {
    /// <summary>
    /// Executes an executable with arguments and return the output of the process
    /// </summary>
    public static string Exec(string exe, string args)
    {
      Logging.Log.Debug($"Shell.Exec called: {exe} {args}");

      var startInfo = new ProcessStartInfo(exe, args)
      {
        UseShellExecute = false,
        WindowStyle = ProcessWindowStyle.Hidden,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        ErrorDialog = false,
      };

      using (var process = Process.Start(startInfo))
      {
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        var standardOut = process.StandardOutput.ReadToEnd();
        var standardError = standardErrorTask.Result;

        if (standardError.Length > 0) throw new ShellException(exe, args, standardOut, standardError);

        return standardOut;
      }
    }

    /// <summary>
    /// Executes a shell command. (i.e. just like double-clicking on it in windows)
    /// </summary>
    public static int ShellExec(string exe, string args, TimeSpan timeout = new TimeSpan())
    {
      Logging.Log.Debug($"Shell.ShellExec called: {exe} {args}");

      var startInfo = new ProcessStartInfo(exe, args)
      {
        UseShellExecute = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        ErrorDialog = false,
      };

      using (var process = Process.Start(startInfo))
      {
        // Wait for the process to exit
        if (timeout != new TimeSpan())
        {
          if (process.WaitForExit((int)timeout.TotalMilliseconds) == false)
          {
            // The process didn't exit, kill it
            process.Kill();

            throw new TimeoutException($"ShellExec timed out waiting for process to exist: {exe} {args}");
          }
        }
        else
          // Wait forever
          process.WaitForExit();


        return process.ExitCode;
      }
    }

    /// <summary>
    /// Executes a shell command. (i.e. just like double-clicking on it in windows), and return the standard output and standard error data from that shell command.
    /// </summary>
    public static int ShellExec(string exe, string args, out string stdout, out string stderr, TimeSpan timeout = new TimeSpan())
    {
      var startInfo = new ProcessStartInfo(exe, args)
      {
        UseShellExecute = false,
        WindowStyle = ProcessWindowStyle.Hidden,
        ErrorDialog = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };

      using (var process = Process.Start(startInfo))
      {
        var stderrTask = process.StandardError.ReadToEndAsync();
        var stdoutTask = process.StandardOutput.ReadToEndAsync();

        // Wait for the process to exit
        if (timeout != new TimeSpan())
        {
          if (process.WaitForExit((int)timeout.TotalMilliseconds) == false)
          {
            // The process didn't exit, kill it
            process.Kill();

            throw new TimeoutException($"ShellExec timed out waiting for process to exist: {exe} {args}");
          }
        }
        else
          // Wait forever
          process.WaitForExit();

        stdout = stdoutTask.Result;
        stderr = stderrTask.Result;

        return process.ExitCode;
      }
    }


    /// <summary>
    /// Executes a shell command. (i.e. just like double-clicking on it in windows), and return the standard output and standard error data from that shell command.
    /// </summary>
    public static int ShellExec(string exe, string args, string stdin, out string stdout, out string stderr, TimeSpan timeout = new TimeSpan())
    {
      Logging.Log.Debug($"Shell.ShellExec called: {exe} {args}");

      var startInfo = new ProcessStartInfo(exe, args)
      {
        UseShellExecute = false,
        WindowStyle = ProcessWindowStyle.Hidden,
        ErrorDialog = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true,
      };

      using (var process = Process.Start(startInfo))
      {
        process.StandardInput.WriteLine(stdin);
        process.StandardInput.Close();
        var stderrTask = process.StandardError.ReadToEndAsync();
        var stdoutTask = process.StandardOutput.ReadToEndAsync();

        // Wait for the process to exit
        if (timeout != new TimeSpan())
        {
          if (process.WaitForExit((int)timeout.TotalMilliseconds) == false)
          {
            // The process didn't exit, kill it
            process.Kill();

            throw new TimeoutException($"ShellExec timed out waiting for process to exist: {exe} {args}");
          }
        }
        else
          // Wait forever
          process.WaitForExit();

        stdout = stdoutTask.Result;
        stderr = stderrTask.Result;

        return process.ExitCode;
      }
    }
  }

  /// <summary>
  /// An exception thrown by the Shell.Exec functions
  /// </summary>
  [Serializable]
  public class ShellException : Exception
  {
    /// <summary>
    /// The executable file invoked
    /// </summary>
    public string Executable;
    /// <summary>
    /// The arguments passed to the executable file
    /// </summary>
    public string Args;
    /// <summary>
    /// The output from stdout
    /// </summary>
    public string StandardOutput;
    /// <summary>
    /// The output from stderr
    /// </summary>
    public string StandardError;

    public ShellException(string executable, string args, string stdout, string stderr) : base($"Error occurred during shell execution of {executable} {args}: [stdout: {stdout}]  [stderr: {stderr}]")
    {
      this.Executable = executable;
      this.Args = args;
      this.StandardOutput = stdout;
      this.StandardError = stderr;
    }

    protected ShellException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
      this.Executable = info.GetString("Executable");
      this.Args = info.GetString("Args");
      this.StandardOutput = info.GetString("StandardOutput");
      this.StandardError = info.GetString("StandardError");
    }

    [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);

      info.AddValue("Executable", this.Executable);
      info.AddValue("Args", this.Args);
      info.AddValue("StandardOutput", this.StandardOutput);
      info.AddValue("StandardError", this.StandardError);
    }
  }
}
