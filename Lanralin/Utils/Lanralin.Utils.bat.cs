/*
 * Runs batch-file-style scripts from C#: one bat object holds named variables and the process
 * arguments, and most commands first pass their text through S, which expands environment
 * variables, %name% variables and %N arguments before acting. The commands cover echo, existence
 * tests, delete, copy, xcopy, directory changes, prompts, a short list of shell commands and
 * launching external programs. Failures go to Bail, which either throws a BatException or ends the
 * process with exit code 1, depending on a static flag shared by all instances. The nested Git,
 * AssemblyInfo, MSBuild and Sql helpers keep a reference to the owning bat and run their tools
 * through its Execute. BatchCentralLogListener is attached when the command line carries -bat:err
 * with a log path; it appends error and critical trace events, plus forwarded child-process error
 * lines, to a file that is renamed aside when its creation date is not today.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.AccessControl;
using Lanralin.Collections;


namespace Lanralin.Utils
{
  public class bat
  {
    private static readonly string[] EchoModes = new string[] { "on", "off" };
    /// <summary>
    /// Matches a %name% token whose name starts with a letter or underscore; S0 uses it to find the
    /// variables to expand.
    /// </summary>
    private static readonly string VarPattern = @"%(?<token>[a-zA-Z_][a-zA-Z0-9_]*)%";  // %var%
    /// <summary>
    /// Matches %N argument references; \d+ is greedy, so %12 is read as argument 12, not as
    /// argument 1 followed by 2.
    /// </summary>
    private static readonly string CmdArgPattern = @"%(?<arg>\d+)";  // %1

    /// <summary>
    /// Exact paths, compared ignoring case, that TryRemoveDir refuses to delete.
    /// </summary>
    private static readonly string[] reservedDirs = new string[] { @"c:\windows", @"i:\issue", @"i:\git", @"c:\user" };

    /// <summary>
    /// Static, so the choice between throwing and exiting in Bail applies to every bat instance in
    /// the process.
    /// </summary>
    private static bool throwExceptionOnBail_ = false;
    /// <summary>
    /// Static like the throw flag: turning echo off on one instance silences Echo0 output for all
    /// instances.
    /// </summary>
    private static bool echoOn_ = true;

    /// <summary>
    /// Local script variables, keyed by the name without percent signs as V returns it, compared
    /// ignoring case.
    /// </summary>
    private Dictionary<string, string> vars_ = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
    private Git git_;
    private MSBuild msbuild_;
    private AssemblyInfo asmi_;
    private Sql sql_;
    /// <summary>
    /// Stays null unless -bat:err was given; OnExecuteDataReceivedEventHandler forwards child
    /// output only when it is set.
    /// </summary>
    private BatchCentralLogListener listener_ = null;
    private bool debug_ = false;

    /// <summary>
    /// The arguments left after the -bat: switches are removed; index 0 is the executable path, so
    /// %1 is the first script argument.
    /// </summary>
    private string[] args_;


    public bat(string[] args = null)
    {
      if (!Logger.Initialized) {
        Logger.Init(Logger.RenameType.EveryDay, true);
      }
      git_ = new Git(this);
      asmi_ = new AssemblyInfo(this);
      msbuild_ = new MSBuild(this);
      sql_ = new Sql(this);

      // GetCommandLineArgs includes the program path as element 0, which keeps %0 meaning the
      // executable.
      var cmdline = new stringL(System.Environment.GetCommandLineArgs());
      // The switch is taken out of the arguments, and its presence turns on the debug echo below.
      this.debug_ = cmdline.Remove("-bat:debug");  // e.g. aa_version.exe -bat:debug
      cmdline.Remove("-bat:vs");
      // -bat:err takes the following argument as the log file path and routes Trace output to the
      // listener.
      var pos = cmdline.IndexOf("-bat:err");  // e.g. aa_version.exe -bat:err c:\path\to\logfile.log
      if (pos >= 0) {
        var logfilepath = cmdline[pos + 1];
        listener_ = new BatchCentralLogListener(logfilepath, "BatchCentalLog");
        Trace.Listeners.Add(listener_);
        // Removing pos + 1 before pos keeps both indices valid; the reverse order would shift the
        // path down onto pos.
        cmdline.RemoveAt(pos + 1);
        cmdline.RemoveAt(pos);
      }
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

      args_ = cmdline.ToArray();
      // Echo is reset to on because the flag is static and an earlier instance may have left it
      // off.
      Echo(true);

      if (this.debug_) {
        Echo("RUN IN DEBUG MODE:");
        Echo("VER: " + System.Reflection.Assembly.GetCallingAssembly().GetName().Version);
        Echo("ARGS: " + String.Join(" ", cmdline.ToArray()));

      }
    }


    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      var ex = e.ExceptionObject as Exception;
      Logger.WriteError(ex.Message);
      var od = Logger.ScreenVerbosity;
      Logger.ScreenVerbosity = SourceLevels.Off; // trace 안하고 writeerror 로 출력
      // Only the stack trace is written while ScreenVerbosity is Off; the saved level is restored
      // right after.
      Logger.WriteError(ex.StackTrace);
      Logger.ScreenVerbosity = od;
    }


    public string[] Args { get { return args_; } }

    public bool ThrowExceptionOnBail
    {
      set { throwExceptionOnBail_ = value; }
      get { return throwExceptionOnBail_; }
    }


    public Git git
    {
      get { return git_; }
    }
    public AssemblyInfo asm
    {
      get { return asmi_; }
    }
    public MSBuild msbuild
    {
      get { return msbuild_; }
    }
    public Sql sql
    {
      get { return sql_; }
    }

    /// <summary>
    /// Lookup order: a non-empty environment variable wins, then %_CURRDIR_%, then a %N argument,
    /// then local variables. Example: after Set("%PATH%", "x"), this["%PATH%"] still returns the
    /// environment PATH.
    /// </summary>
    public string this[string key]
    {
      get
      {
        string envVar;
        if (TryGetEnvVar(key, out envVar)) {
          return envVar;
        }
        // Checked after the environment, so an environment variable named _CURRDIR_ that holds a
        // value hides the current directory.
        if (key == "%_CURRDIR_%") {
          return Environment.CurrentDirectory;
        }
        else if (key == (rx)CmdArgPattern) {
          return SI0(key);
        }
        // An unknown name leaves v null; Val turns that into empty text.
        vars_.TryGetValue(V(key), out string v);
        return v;
      }
      // Setting never touches the environment, so a local variable set here is hidden on read by a
      // non-empty environment variable of the same name.
      set
      {
        if (key == (rx)CmdArgPattern) {
          var index = int.Parse(rx.D1);
          // An index at or past the end of args_ bails instead of growing the array, so only
          // existing arguments can be replaced.
          if (index >= args_.Length) {
            Bail("%{0} index out of range", index);
          }
          args_[index] = value;        }

        else {
          // The value is stored raw and nothing is expanded on assignment, so references inside it
          // are resolved each time it is read through S.
          Echo0("set {0}={1}", key, value);
          vars_[V(key)] = value;
        }
      }
    }

    public string Val(string key)
    {
      // A variable that is not set reads as empty, as in batch.
      return S(this[key] ?? string.Empty);
    }

    public void Set(string key, string value)
    {
      this[key] = value;
    }

    public bool IsSet(string key)
    {
      Echo0("if {0}x==x", key);
      var val = this[key];
      // A variable whose value expands to empty or whitespace also counts as unset, because S
      // trims its result.
      return val != null && !string.IsNullOrEmpty(S(val));
    }



    public void Echo(bool mode)
    {
      echoOn_ = mode;
    }


    public void Echo(string fmt, params object[] args)
    {
      // Always logs, whatever the echo flag says; Echo0 is the variant that honours it. A lone "."
      // prints an empty line.
      var s = string.Format(S(fmt), args);
      if (s == ".") {
        s = string.Empty;
      }
      Logger.WriteInfo(s);
    }

    public void MsgBox(string fmt, params object[] args)
    {
      // Unlike Echo, the format is not expanded through S.
      MessageBox.Show(string.Format(fmt, args), "message", MessageBoxButtons.OK);
    }

    public void EchoError(string fmt, params object[] args)
    {
      // Braces in the formatted text are doubled, so the message stays valid if it is used as a
      // format string again.
      Logger.WriteError(string.Format(S(fmt), args).Replace("{", "{{").Replace("}", "}}"));
    }

    private void Echo0(string fmt, params object[] args)
    {
      if (echoOn_) {
        Echo(fmt, args);
      }
    }


    public bool Exist(string path)
    {
      var s = S(path);
      // The echo shows the path as written, while the test uses the expanded form s.
      Echo0("if exist {0}", path);
      try {
        return Directory.Exists(s) || File.Exists(s);
      }
      catch (Exception e) {
        Bail(e, "Invalid path {0}", s);
      }
      return false;
    }

    public bool NotExist(string path)
    {
      // Echo is turned off around Exist so that only the "if not exist" line is echoed; the
      // previous setting is then put back.
      var old = echoOn_;
      Echo(false);
      var b = !Exist(path);
      Echo(old);
      Echo0("if not exist {0}", S(path));
      return b;
    }




    public int Del(string path)
    {
      var s = S(path);
      Echo0("del {0}", s);
      // A bare pattern such as *.tmp has no directory part, so the current directory is searched.
      var dir = Path.GetDirectoryName(s);
      if (string.IsNullOrEmpty(dir)) {
        dir = Directory.GetCurrentDirectory();
      }
      // Only the file-name part may carry wildcards, and subdirectories are not searched; for
      // example out\*.tmp deletes matching files in out alone.
      var files = Directory.GetFiles(dir, Path.GetFileName(s), SearchOption.TopDirectoryOnly);
      // No match gives a warning, not a Bail; the caller gets 0 back.
      if (files.Length == 0) {
        Logger.WriteWarning("0 files deleted from " + path);
      }
      foreach (var file in files) {
        System.IO.File.Delete(file);
        Echo0("{0} deleted.", file);
      }
      return files.Length;
    }


    public void RemoveDir(string dir, bool ask = true)
    {
      if (!TryRemoveDir(dir, ask)) {
        Bail("Fail/refused  delete {0}", S(dir));
      }
    }
    public bool TryRemoveDir(string dir, bool ask = true)
    {
      var sdir = S(dir);
      // The prompt loops until Y or N is pressed; N returns false, which RemoveDir(dir, ask) turns
      // into a Bail.
      if (ask) {
        Console.Write("delete {0} ? [yn]", sdir);
        ConsoleKeyInfo a;
        do {
          a = Console.ReadKey();
        } while (a.Key != ConsoleKey.Y && a.Key != ConsoleKey.N);
        if (a.Key == ConsoleKey.N) {
          return false;
        }
      }
      // A path naming an existing file bails outright instead of returning false.
      if (File.Exists(sdir)) {
        Bail("{0} is not a directory", sdir);
      }
      if (!Directory.Exists(sdir)) {
        EchoError("directory {0} not exists", sdir);
        return false;
      }
      foreach (var rsdir in reservedDirs) {
        if (sdir.Equals(rsdir, StringComparison.CurrentCultureIgnoreCase)) {
          Bail("can't delete " + rsdir);
        }
      }
      Directory.Delete(sdir, recursive: true);
      return true;
    }

    public void ChangeDir(string path)
    {
      var fullpath = S(path);
      if (!Directory.Exists(fullpath)) {
        Bail("Directory {0} not exists", fullpath);
      }
      // Changes the process-wide current directory, which Del, Shell and every later relative path
      // use.
      Environment.CurrentDirectory = fullpath;
      Echo0("change dir to: " + fullpath);
    }

    public void MakeDir(string path)
    {
      // TryMakeDir returns false only when the directory already exists, which MakeDir treats as
      // an error.
      if (!TryMakeDir(S(path))) {
        Bail("A subdirectory {0} already exists.", S(path));
      }
    }

    public bool TryMakeDir(string path)
    {
      var s = S(path);
      Echo0("mkdir {0}", s);
      if (Directory.Exists(s)) {
        return false;
      }
      Directory.CreateDirectory(s);
      return true;
    }

    /// <summary>
    /// A call with one argument binds to this overload rather than to RemoveDir(dir, ask), because
    /// C# prefers the candidate that needs no default arguments.
    /// </summary>
    public void RemoveDir(string path)
    {
      var s = S(path);
      if (!Directory.Exists(s)) {
        Bail("directory {0} not exists", s);
      }
      Console.WriteLine("delete {0} ? [yn]", s);
      // A single key press decides; any key other than Y leaves the directory in place without an
      // error.
      if (Console.ReadKey().Key == ConsoleKey.Y) {
        Directory.Delete(S(path), recursive: true);
      }
    }

    public int TryCopy(string text)
    {
      // Splits at the first space into source and target, so neither path may contain spaces;
      // fewer than two parts bails.
      var t = text.Split(new string[] { " " }, 2, StringSplitOptions.RemoveEmptyEntries);
      if (t.Length != 2) {
        Bail(new ArgumentException(text), "bad copy command: {0}", text);
      }
      return Copy(t[0], t[1]);
    }


    public int Copy(string text)
    {
      // Same as TryCopy, but zero copied files is treated as fatal.
      var n = TryCopy(text);
      if (n == 0) {
        Bail("0 files copied");  // sometimes it's fatal error
      }
      return n;
    }


    public int Copy(string source, string target)
    {
      Echo0("copy {0} {1}", source, target);

      var asource = NormalizeFullPathString(source);
      var atarget = NormalizeFullPathString(target);

      // Checks the wildcards in the source and target pair and builds tancor, the target pattern
      // used below.
      MakeCopyReplacePatterns(asource, atarget, out string sancor, out string tancor);

      var schs = new string[0];
      try {
        // With no directory part, the search runs in the current directory.
        var dir = Path.GetDirectoryName(asource);
        if (string.IsNullOrEmpty(dir)) {
          dir = @".\";
        }
        schs = Directory.GetFiles(dir, Path.GetFileName(asource), SearchOption.TopDirectoryOnly);
      }
      catch (DirectoryNotFoundException e) {
        Bail(e, "{0} directory not exists", Path.GetDirectoryName(asource));
      }
      // Maps each target already written to its source, so two sources landing on the same target
      // bail instead of one silently overwriting the other.
      var targets = new Dictionary<string, string>();  // duplication checker
      int numCopied = 0;
      for (int i = 0; i < schs.Length; ++i) {
        var src = schs[i];
        string dst;
        if (tancor != (rx)@"\$") {
          dst = tancor;
        }
        else {
          dst = src;
          {
            // The target keeps each source's file name and takes the directory of the target
            // pattern.
            var fn = Path.GetFileName(src);
            dst = Path.Combine(Path.GetDirectoryName(tancor), fn);
          }
        }
        Echo0("{0} -> {1}", src, dst);
        if (dst == src) {
          Bail("cant copy to itself");
        }
        if (targets.ContainsKey(dst)) {
          Bail("target {0} already copied from source {1}", dst, src);
        }
        else {
          targets[dst] = src; // duplication checker
        }
        try {
          // overwrite: true replaces existing targets without asking.
          File.Copy(src, dst, overwrite: true);
        }
        catch (DirectoryNotFoundException e) {
          Bail(e, "directory {0} not found", Path.GetDirectoryName(dst));
        }
        catch (FileNotFoundException e) {
          Bail(e, "file {0} not found", src);
        }
        ++numCopied;
      }
      return numCopied;
    }


    public int XCopy(string text)
    {
      var t = text.SplitToWords(2);
      if (t.Length != 2) {
        Bail(new ArgumentException(text), "bad copy command: {0}", text);
      }
      // Normalizing turns an existing directory src into src\*.*, which is not itself a directory,
      // so the branch below splits it back into src and the pattern *.*.
      string originalDirectory = NormalizeFullPathString(t[0]);
      // The target is only expanded, not normalized; MoveDirectory creates it if it is missing.
      string newDirectory = S( t[1] ) ;
      string pattern = "*.*";
      if (!Directory.Exists(originalDirectory)) {
        pattern = Path.GetFileName(originalDirectory);
        originalDirectory = Path.GetDirectoryName(originalDirectory);
      }
      int numCopied = CopyDirectory(originalDirectory, newDirectory, pattern);
      Echo0("Total {0} files copied", numCopied);
      return numCopied;
    }


    public int CopyDirectory(string originalDirectory, string newDirectory, string searchPattern = null)
    {
      // Despite the helper's name, files are only copied and the source tree is left as it is.
      return MoveDirectory(originalDirectory, newDirectory, searchPattern);
    }

    private int MoveDirectory(string originalDirectory, string newDirectory, string searchPattern=null)
    {
      int numCopied = 0;
      // Only the top level uses the caller's pattern; each recursive call passes none and falls
      // back to *.*. Example: XCopy("src\*.cs out") copies the .cs files directly in src, but
      // every file in src's subdirectories.
      if (string.IsNullOrEmpty(searchPattern)) {
        searchPattern = "*.*";  // xcopy resets it
      }
      if (!Directory.Exists(newDirectory)) {
        Echo0("create directory {0}", newDirectory);
        Directory.CreateDirectory(newDirectory);
      }
      var originalDirectoryInfo = new DirectoryInfo(originalDirectory);
      {
        var files = originalDirectoryInfo.GetFiles(searchPattern, SearchOption.TopDirectoryOnly);
        foreach (var file in files) {
          var ori = file.FullName;
          var dst = newDirectory + "\\" + file.Name;
          System.IO.File.Copy(ori, dst, overwrite: true);
          Echo0("copy {0} {1}", ori, dst);
          numCopied += 1;
        }
      }
      {
        var dirs = originalDirectoryInfo.GetDirectories();
        foreach (var subdir in dirs) {
          var ori = subdir.FullName;
          var dst = newDirectory + "\\" + subdir.Name;
          // The recursive call returns the count for the whole subtree, which is added to this
          // level's total.
          numCopied += MoveDirectory(ori, dst);
        }
      }
      return numCopied;
    }

    private void MakeCopyReplacePatterns(string source, string target, out string sourceRx, out string targetRx)
    {
      if (source.Contains("**") || target.Contains("**")) {
        // This throws ArgumentException directly, so the ThrowExceptionOnBail setting does not
        // apply.
        throw new ArgumentException("illegal copy source argument");
      }
      // A target ending in *.* takes the source's file name, so out\*.* with source *.cs becomes
      // out\*.cs and the wildcard counts stay comparable.
      if (Path.GetFileName(target) == "*.*") {
        target = Path.GetDirectoryName(target) + "\\" + Path.GetFileName(source);
      }
      // Source and target must hold the same number of * and ? wildcards; for example *.cs to
      // out\*.cs passes, while *.cs to out.txt bails (one against none).
      if (Regex.Matches(source, @"\*|\?").Count != Regex.Matches(target, @"\*|\?").Count) {
        Bail("illegal copy source/target args (bad *?) match count: {0} {1}", source, target);
      }
      sourceRx = source;
      sourceRx = sourceRx.Replace("\\", "\\\\");
      targetRx = target;
      // The source is escaped for regex use: backslashes are doubled, dots escaped, * becomes a
      // (.+) group and ? a (\w) group.
      sourceRx = sourceRx.Replace(".", @"\.").Replace("*", @"(.+)").Replace("?", @"(\w)");
      targetRx += (rx)@"\*|\?" / "$";

      // Numbers each $ in order, so out\$.$ becomes out\$1.$ and then out\$1.$2; pos moves past
      // the inserted digit so no $ is numbered twice.
      int index = 0;
      for (int pos = 0; pos < targetRx.Length; ++pos) {
        var nextAspt = targetRx.IndexOf("$", pos);
        if (nextAspt == -1) {
          break;
        }
        ++index;
        targetRx = targetRx.Insert(nextAspt + 1, index.ToString());
        pos = nextAspt + 1;
      }
    }

    private bool IsDirectory(string path)
    {
      // A path counts as a directory if it exists as one or ends in a backslash; an empty path
      // makes Last throw InvalidOperationException.
      return Directory.Exists(path) || path.Last() == @"\".Last();  // last() == '\\'
    }

    private string NormalizeFullPathString(string path)
    {
      var p = S(path);
      if (IsDirectory(p)) {
        // Example: an existing folder bin becomes bin\*.*, and so does any path ending in a
        // backslash.
        return Path.Combine(p, "*.*");
      }
      // A name without an extension gets .*, so readme becomes readme.* while readme.txt is kept
      // as it is.
      return string.IsNullOrEmpty(Path.GetExtension(p)) ? p + ".*" : p;
    }

    public void Exit(int code = 0)
    {
      Echo0("exit with code {0}", code);
      if (code != 0) {
        // A nonzero code is also logged as an error before Environment.Exit ends the process.
        Logger.WriteError("Exit Code = " + code);
      }
      Environment.Exit(code);
    }

    public void Pause()
    {
      System.Console.WriteLine("Press any key to continue");
      System.Console.ReadKey();
    }

    public bool AskContinue()
    {
      var con = "";
      do {
        System.Console.Write( "Do you want to continue? [YN]: " ) ;
        // Input is lowercased and trimmed, so Y, y and " y " all mean yes; any other answer asks
        // again.
        con = System.Console.ReadLine().ToLower().Trim();
      } while (con != "y" && con != "n") ;

      return con == "y";
    }


    ///
    /// 컨솔 명령어를 수행시킨다.
    ///
    public void Shell(string cmd)
    {
      // The pattern test below is made on the raw cmd, while cmd.exe receives the expanded cs;
      // commands that fail the dir/copy/xcopy/sub pattern bail.
      var cs = S(cmd);
      Echo0(cs);
      if (cmd != (rx_i)"^\\s*(dir|copy|xcopy|sub)(\\.exe)?.*$") {
        Bail("Shell command is not supported");
      }
      var readout = rx.D1.Equals("dir", StringComparison.CurrentCultureIgnoreCase);
      // Only dir output is captured; redirecting needs UseShellExecute false, so other commands
      // run through the shell and print on their own.
      var p = System.Diagnostics.Process.Start(new ProcessStartInfo("cmd.exe")
      {
        WorkingDirectory = Directory.GetCurrentDirectory(),
        Arguments = "/C " + cs,
        RedirectStandardOutput = readout,
        UseShellExecute = !readout,
        CreateNoWindow = readout,
      });
      if (readout) {
        // Output is read to the end before WaitForExit, so a full pipe buffer cannot leave the
        // child blocked while this process waits for it.
        var source = p.StandardOutput;
        Console.WriteLine(source.ReadToEnd());
        source.Close();
      }
      p.WaitForExit();
    }

    public void Dir(string args="")
    {
      Shell("dir " + args);
    }

    public void Bail(string fmt, params object[] args)
    {
      Bail(null, fmt, args);
    }

    /// <summary>
    /// Never returns normally: it either throws a BatException carrying e as the inner exception,
    /// or exits with code 1. Code after a Bail call therefore runs only when no Bail happened.
    /// </summary>
    public void Bail(Exception e, string fmt, params object[] args)
    {
      var msg = string.Format(fmt, args);
      EchoError(fmt, args);
      if (ThrowExceptionOnBail) {
        throw new BatException(msg, e);
      }
      Logger.WriteError("!!!!! ERROR !!!!!");
      Environment.Exit(1);
    }

    ///
    /// 에러가 발생한 경우 프로그램을 종료한다.
    ///
    /// 1> 이 메서드로 실행하는 프로그램을 수행 후에 S함수를 호출하면 결과가 바뀔 수 있다. 환경변수.
    /// 2> 끝나기를 기다리지 않을 수 있다.
    /// 
    public int Execute(string cmd, bool waitForProc = true)
    {
      // A nonzero result bails, so a return from Execute always gives 0; the error text from the
      // run goes into the message.
      var r = ExecuteInternal(cmd, out string error, waitForProc);
      if (r != 0) {
        if (echoOn_) {
          EchoError("faild to execute {0}", S(cmd));
        }
        Bail("{0} execution has failed ({1})", error, r);
      }
      return r;
    }
    ///
    /// 실행  cmd를 실행 시킨다. 프로그램이 종료되지 않는다.
    ///
    public int TryExecute(string cmd, bool waitForProc = true)
    {
      // Runs the same way as Execute, but a nonzero result is only logged and returned to the
      // caller.
      var r = ExecuteInternal(cmd, out string error, waitForProc);
      if (r != 0) {
        if (echoOn_) {
          EchoError("faild to execute {0}", S(cmd));
        }
        EchoError("{0} execution has failed ({1})", error, r);
      }
      else {
        // The success line uses Echo, so it appears even with echo off.
        Echo("execute success");
      }
      return r;
    }

    private int ExecuteInternal(string cmd, out string error, bool waitForProc)
    {
      var cs = S(cmd);
      Echo0("run {0}", cs);
      // The first space splits the program path from its arguments, so a program path containing a
      // space is cut at that space.
      var args = cs.Split(new string[] { " " }, 2, StringSplitOptions.RemoveEmptyEntries);
      var path = args[0];
      var arg = args.Length == 2 ? args[1] : string.Empty;
      error = "";
      // -1 stays the result only if TryCommand throws, and that case ends in Bail.
      int r = -1;
      try {
        r = Sys.TryCommand(path, arg, OnExecuteDataReceivedEventHandler, out error, waitForProc);
      }
      catch (Exception e) {
        Bail("Failed to invoke process {0} - {1}", path, e.Message);
      }
      return r;
    }

    public void OnExecuteDataReceivedEventHandler(object sender, DataReceivedEventArgs e)
    {
      // Null or empty data, including the end-of-stream event, is ignored.
      if (string.IsNullOrEmpty(e.Data)) {
        return;
      }
      var p = sender as System.Diagnostics.Process;
      var msg = string.Format("[Redirected from {0}]\t{1}",
        p.StartInfo.FileName, e.Data);
      Echo0(msg);
      // Lines fitting the pattern of a hh:mm:ss.fff time stamp followed by [E] or [C] are
      // forwarded to the central log, tagged with the child's program name; without -bat:err
      // nothing is forwarded.
      var lines = e.Data.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var line in lines) {
        if (line == (rx)@"\s+\d{2}:\d{2}:\d{2}\.\d{3}\s+\[[EC]\].+") {
          var content = rx.D0.Trim();
          if (listener_ != null) {
            listener_.WriteForwardEvent(p.StartInfo.FileName, "{0}", content);
          }
        }
      }
    }


    private bool TryGetEnvVar(string key, out string s)
    {
      // Only a key that is one %name% token qualifies; an unset or empty variable returns false so
      // that callers fall back to other sources.
      if (key != (rx)@"^\s*%([a-zA-Z_][a-zA-Z0-9_]*)%\s*$") {
        s = "";
        return false;
      }
      s = Environment.GetEnvironmentVariable(V(key));
      return !string.IsNullOrEmpty(s);
    }

    public string S(string s)
    {
      string r;
      // A key that is exactly one environment variable returns its value as it is, without
      // trimming or further expansion.
      if (TryGetEnvVar(s, out r)) {
        return r;
      }
      Trace.Assert(s != null, "internal error - S(null)");
      // %name% variables are expanded first, then %N arguments, and the result is trimmed.
      // Example: with args_ holding the program path and a.sln, S("build %1") gives "build a.sln".
      return SI0(S0(s, 0)).Trim();
    }


    private string S0(string s, int watchdog)
    {
      // watchdog grows with every replacement, both through recursion and inside the loop, so a
      // circular definition such as %A% set to x%A% throws instead of recursing forever.
      if (watchdog > 100) {
        throw new StackOverflowException("exceed limit over 200 replacements. probably circle reference");
      }
      foreach (var m in Regex.Matches(s, VarPattern)) {
        // Groups[0] is the whole %name% token, and every copy of it in s is replaced; an undefined
        // variable yields null, and String.Replace then removes the token.
        var token = ((Match)m).Groups[0].Value;
        // Each replaced value is expanded again, so values may refer to further variables; tokens
        // already replaced by the recursive call no longer occur in s.
        s = S0(s.Replace(token, this[token]), ++watchdog);
      }
      return s;
    }

    private string SI0(string s)
    {
      var args = args_;
      foreach (Match m in Regex.Matches(s, CmdArgPattern)) {
        var index = int.Parse(m.Groups["arg"].Value);  // "arg" is in CmdArgPattern text
        var val = string.Empty;
        // A reference past the end of the arguments expands to empty text rather than failing.
        if (index < args.Length) {
          val = args[index];
        }
        s = s.Replace(m.Groups[0].Value, val);
      }
      return s;
    }

    public static string V(string s)
    {
      // Static, so callers need no instance; a key it does not accept throws ArgumentException
      // rather than returning null.
      if (s != (rx)@"^\s*%([a-zA-Z_][a-zA-Z0-9_]*)%\s*$") {
        throw new ArgumentException("bad token syntax: " + s);
      }
      return rx.D1;
    }


    ///
    /// filename에서 from텍스트를 to텍스트로 바꾼다.
    /// regex가 true이면 from, to는 정규표현을 의미한다.
    ///
    ///
    public void SubF(string filename, string from, string to, bool regex = false)
    {
      // filename, from and to are all expanded, while the echo shows the raw filename.
      var rex = S(from);
      var rep = S(to);
      var skh = S(filename);
      Echo0("subf {0}/{1} in {2}", rex, rep, filename);
      // The same encoding object is used to read and to write, so the file keeps the encoding it
      // was read with.
      var enc = Sys.GetFileEncoding(skh);
      var text = File.ReadAllText(skh, enc);
      if (regex) {
        text += (rx)rex / rep;
      }
      else {
        // Without regex, every occurrence of the expanded from text is replaced literally.
        text = text.Replace(rex, rep);
      }
      File.WriteAllText(skh, text, enc);
    }

    public string SubS(string text, string from, string to, bool regex = false)
    {
      // from and to are expanded, but text itself is used as given.
      var rex = S(from);
      var rep = S(to);
      Echo0("subs {0}/{1} in {2}", rex, rep, text);
      if (regex) {
        text += (rx)rex / rep;
      }
      else {
        text = text.Replace(rex, rep);
      }
      return text;
    }


    #region single definition layer

    public class Git
    {
      /// <summary>
      /// Each helper holds the owning bat and runs its tool through that bat's Execute.
      /// </summary>
      private readonly bat bat_;
      internal Git(bat bat)
      {
        bat_ = bat;
      }
      public void Command(string gitcmd, string args)
      {
        // Execute expands the whole line again, so args may still contain %name% or %N references.
        var gitbat = string.Format("git.exe {0} {1}", gitcmd, args);
        if (bat_.Execute(gitbat) != 0) {
          bat_.Bail("git failed: {0} {1}", gitcmd, args);
        }
      }
      public void Clone(string path)
      {
        Command("clone", bat_.S(path));
      }
      public void Tag(string path)
      {
        Command("tag", bat_.S(path));
      }
    }


    public class AssemblyInfo
    {
      private readonly bat bat_;

      public AssemblyInfo(bat bat)
      {
        bat_ = bat;
      }

      public bool SetVer(string asminfo, string ver)
      {
        // A bad version throws Die, not Bail, so ThrowExceptionOnBail has no effect on it.
        if (bat_.S(ver) != (rx)@"^[vV](\d)\.(\d\d+)") {
          throw new Die("bad ver set");
        }
        string fixver = rx.D1 + "." + rx.D2 + ".*";

        var lines = File.ReadAllLines(bat_.S(asminfo));
        int modiNum = 0;
        for (int i = 0; i < lines.Length; ++i) {
          // Only AssemblyVersion and AssemblyFileVersion attribute lines are considered; the text
          // before and after the quoted version is kept as it is.
          if (lines[i] == (rx)@"^(\s*\[assembly: Assembly(File)?Version\(\"")(.*?)(\""\)\]\s*)$") {
            var head = rx.D1;
            var curver = rx.D3;
            var tail = rx.D4;
            // Only a 0.0...* placeholder version is replaced, so a second run on the same file
            // changes nothing and returns false.
            if (curver != (rx)@"^0\.0+\.\*$") {
              continue;
            }
            modiNum++;
            lines[i] = head + fixver + tail;
          }
        }
        // The file is rewritten only when at least one line changed.
        if (modiNum > 0) {
          File.WriteAllLines(bat_.S(asminfo), lines);
        }
        return modiNum > 0;
      }

      public void SetVerAll(string dir, string ver)
      {
        // Searches the whole tree below dir for files named AssemblyInfo.cs.
        var files = Directory.GetFiles(bat_.S(dir), "AssemblyInfo.cs",
          SearchOption.AllDirectories);
        var filescount = 0;
        foreach (var file in files) {
          if (SetVer(bat_.S(file), bat_.S(ver))) {
            ++filescount;
            bat_.Echo0("modified ver {0} - {1}", ver, file);
          }
          else {
            // A file without a placeholder line is reported but is not fatal; only zero modified
            // files in total bails.
            bat_.EchoError("asm file not modified {0}", file);
          }
        }
        if (filescount == 0) {
          bat_.Bail("0 AssemblyInfo files modified");
        }
      }
    }


    public class MSBuild
    {
      public enum Verbosity
      {
        Normal, Diagnostic, Detailed, Quiet, Minimal
      }

      /// <summary>
      /// Public and static, so a script can point it at another directory before compiling.
      /// </summary>
      public static string MSBuilPath = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\";

      private readonly bat bat_;
      internal MSBuild(bat bat)
      {
        bat_ = bat;
      }

      public void Compile(string sln, string configuration, Verbosity verbosity)
      {
        var solution = bat_.S(sln);
        bat_.Echo0("\n\n==============================");
        bat_.Echo0("MSBuild {0}", solution);
        bat_.Echo0("==============================");
        var msbuildpath = System.IO.Path.Combine(MSBuilPath, "msbuild.exe");
        // Example: configuration Release with Verbosity.Minimal gives
        // /property:Configuration=Release /verbosity:minimal.
        var propertylist = string.Format(" /property:Configuration={0} /verbosity:{1}", configuration, verbosity.ToString().ToLower());
        var cmd = string.Format("{0} {1} {2}", msbuildpath, sln, propertylist);
        if (bat_.Execute(cmd) != 0) {
          bat_.Bail("\n\nBuild failed !!!");
        }

      }
      public void CompileRelease(string sln)
      {
        Compile(bat_.S(sln), "Release", Verbosity.Normal);
      }
      public void CompileDebug(string sln)
      {
        Compile(bat_.S(sln), "Debug", Verbosity.Normal);
      }

    }

    /// <summary>
    /// SQL은 단일 명령으로 실행한다.
    /// </summary>
    public class Sql
    {
      /// <summary>
      /// Runs osql.exe with connection details kept in public fields; SetConnection must supply a
      /// server and db before Command or Script is called, or those bail.
      /// </summary>
      private readonly bat bat_;

      public string Server;
      public string User;
      public string Password;
      public string Db;

      internal Sql(bat bat)
      {
        bat_ = bat;
      }

      public void SetConnection(string server, string db, string user = null, string password = null)
      {
        // Values go through the local S, so a null user becomes empty and the connection counts as
        // trusted.
        Server = S(server);
        User = S(user);
        Password = S(password);
        Db = S(db);
      }

      /// <summary>
      /// An empty User selects -E, the trusted Windows login, instead of -U and -P.
      /// </summary>
      public bool IsTrusted { get { return string.IsNullOrEmpty(User); } }
      private bool DbExists { get { return !string.IsNullOrEmpty(Db); } }
      private bool ServerExists { get { return !string.IsNullOrEmpty(Server); } }


      public void Command(string sql, string osqlargs = null)
      {
        if (!DbExists || !ServerExists) {
          bat_.Bail("missing server/db name");
        }
        // sql goes inside double quotes without expansion, while osqlargs is expanded and appended
        // after the connection arguments.
        var arg = BuildSqlArgs() + S(osqlargs) + @" -Q """ + sql + @"""";
        if (RunOsql(arg) != 0) {
          bat_.Bail("fail execute sql script");
        }
      }

      public void Script(string filename, string osqlargs = null)
      {
        if (!DbExists || !ServerExists) {
          bat_.Bail("missing server/db name");
        }
        // Example: server srv, db app, no user and file setup.sql give -S srv -E  -d app -i
        // setup.sql.
        var arg = BuildSqlArgs() + S(osqlargs) + @" -i " + bat_.S(filename);
        if (RunOsql(arg) != 0) {
          bat_.Bail("fail execute sql script");
        }
      }

      private string BuildSqlArgs()
      {
        var arg = @"-S " + Server;
        arg += IsTrusted ? @" -E " : (@" -U " + User + @" -P " + Password);
        if (!string.IsNullOrEmpty(Db)) {
          arg += " -d " + Db;
        }
        return arg;
      }

      private int RunOsql(string arg)
      {
        // With a user login the command line holds the credentials, so it is not echoed.
        var old = echoOn_;
        if (!IsTrusted) {
          bat_.Echo(false);
        }
        try {
          // The finally block restores the echo flag even when Execute throws because
          // ThrowExceptionOnBail is on.
          return bat_.Execute(@"osql.exe " + arg);
        }
        finally {
          bat_.Echo(old);
        }
      }

      private string S(string s)
      {
        // Maps null to empty, so optional arguments can be appended without checks.
        return s == null ? "" : bat_.S(s);
      }
    }
        /// <summary>
        /// BatchCentralLogListener - a simple listener for TraceEvents.
        /// </summary>
        public class BatchCentralLogListener : TraceListener
        {
            private string logPath_;

            public BatchCentralLogListener(string logPath, string name)
            {
                this.Name = name;
                this.logPath_ = logPath;
                // Rotation runs once at construction, so a file left over from an earlier day is
                // moved aside before the first write.
                this.InitLog();
            }

            private void InitLog()
            {
                string tempName = null;
                // GetCreationTime does not throw for a missing file, so the Exists test in the
                // condition decides whether rotation happens.
                DateTime fileDate = System.IO.File.GetCreationTime(logPath_).Date;
                if (System.IO.File.Exists(logPath_) && fileDate != DateTime.Today)
                {
                    // Example: err.log created on an earlier day is renamed to
                    // err.log_yyyyMMdd.log with that day's date; the suffix is added after the
                    // full original name.
                    tempName = string.Format("{0}_{1:yyyyMMdd}.log",
                        logPath_, fileDate);
                }

                if (tempName != null)
                {
                    try
                    {
                        // An older rotated file of the same name is deleted first, because
                        // File.Move fails when the target already exists.
                        if (System.IO.File.Exists(tempName))
                        {
                            System.IO.File.Delete(tempName);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Exception(string.Format("Can't delete existing file \"{0}\"", tempName), e);
                    }
                    try
                    {
                        System.IO.File.Move(logPath_, tempName);
                    }
                    catch (IOException e)
                    {
                        throw new Exception(string.Format("Can't rename file \"{0}\" to \"{1}\"", logPath_, tempName), e);
                    }
                }
            }

            // override fail event
            public override void Fail(string message)
            {
                this.Fail(message, string.Empty);
            }

            // fail event with details
            public override void Fail(string message, string detailMessage)
            {
                var temp = new TraceEventCache();
                // Recorded as an Error event, so it passes the type filter in TraceEvent.
                this.TraceEvent(temp, "", TraceEventType.Error, 0, "{0}, Details: {1}", message, detailMessage);
                if (Logger.IsConsoleApp)
                    Logger.OnFail(this);
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                // Locking Trace.Listeners keeps threads that trace at the same time from running
                // the rotation check together.
                lock (Trace.Listeners)
                {
                    DateTime fileDate = System.IO.File.GetCreationTime(logPath_);

                    if (fileDate.Date != DateTime.Today)
                    {
                        this.InitLog();
                    }
                }
                // TraceEventType values are bit flags with Critical 1 and Error 2, so only those
                // two pass; for example Warning (4) masked with 3 gives 0 and is dropped.
                if ((eventType & (TraceEventType.Critical | TraceEventType.Error)) == 0)    // leave console work alone!!!
                    return;
                var str = string.Format(format, args);
                // The line reads [M=<host>,P=<exe>] <local time> [<letter>] <text>, where the
                // letter is the first letter of the enum name, E for Error and C for Critical.
                var msg = string.Format("[M={0},P={1}] {2} [{3}] {4}",
                   Dns.GetHostName(),
                   Application.ExecutablePath,
                   eventCache.DateTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                   Enum.GetName(typeof(TraceEventType),eventType)[0],
                   str);
                this.WriteLine(msg);
            }

            /// <summary>
            /// Used for lines forwarded from child processes; it skips both the type filter and the
            /// rotation check and adds SP= with the child's program name.
            /// </summary>
            public void WriteForwardEvent(string subSource, string format, params object[] args)
            {

                var str = string.Format(format, args);
                var msg = string.Format("[M={0},P={1},SP={2}] {3}",
                   Dns.GetHostName(), Application.ExecutablePath, subSource, str);
                this.WriteLine(msg);
            }

            #region Custom
            public override void WriteLine(string message)
            {
                // Checked before opening, because FileMode.OpenOrCreate creates the file and the
                // check could no longer tell the difference afterwards.
                bool temp = !System.IO.File.Exists(logPath_);
                // AppendData rights make each write land at the end of the file, and
                // FileShare.ReadWrite lets other processes keep the same log open.
                using (var fileStream = new FileStream(logPath_, FileMode.OpenOrCreate, FileSystemRights.AppendData,
                    FileShare.ReadWrite, 1024 * 1024, FileOptions.None))
                {
                    if (temp)
                    {
                        // A newly created file gets the current time as its creation time, which
                        // the rotation check reads.
                        System.IO.File.SetCreationTime(logPath_, DateTime.Now);
                    }
                    var stwriter = new System.IO.StreamWriter(fileStream, Encoding.UTF8);
                    stwriter.WriteLine(message);
                    stwriter.Flush();
                    stwriter.Close();
                }
            }
            public override void Write(string message)
            {
                // Each Write becomes a whole line in the file.
                this.WriteLine(message);
            }
            #endregion
        }

        #endregion
    }
}
