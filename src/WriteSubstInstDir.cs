/*
 * Rewrites installer configuration files in place, replacing each install-directory placeholder
 * with a directory given on the command line. Launcher builds a JScript engine scope, pushes an
 * InstallPathUpdater onto the engine's script-object stack, and calls Run. Run fills the shared
 * static fields, reads the directory and a mode from the arguments, and picks a fixed set of file
 * paths from the mode. It then calls Replace on each path. Replace reads the whole file through
 * the Scripting.FileSystemObject held in FileSystem, applies the shared regex, and writes the
 * result back. Files that do not exist are skipped without error.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using Convert = Microsoft.JScript.Convert;

[assembly: AssemblyVersion("0.0.0.0")]
[CompilerGlobalScopeAttribute()]
public class InstallPathUpdater : GlobalScope
{
    /// <summary>
    /// File names that Run joins onto the install directory or the Windows folder to build each
    /// target path.
    /// </summary>
    public static Object T_ETACCOMPINI;
    public static Object T_RUNETACINI;
    public static Object T_INCLDIRLISTINI;
    /// <summary>
    /// Holds the same RegExpObject as InstallDirRegex, so Replace reaches the pattern through this
    /// field; it stays null until Run assigns it.
    /// </summary>
    public static Object T_INSTDIR_PAT;
    /// <summary>
    /// The FileSystemObject instance that Run creates and Replace uses for every existence check,
    /// open, read and write; Replace needs it set first.
    /// </summary>
    public static Object FileSystem;
    public static Object CmdLineArgs;
    /// <summary>
    /// The install directory, taken from the first user argument; it is both the base of every
    /// built path and the replacement text.
    /// </summary>
    public static Object ArgStr;
    public static Object WinPath;
    public static Object Path;
    public static Object Mode;
    /// <summary>
    /// Numeric arguments passed to OpenTextFile for its I/O mode and format; Replace opens each
    /// file once with ForReading and once with ForWriting.
    /// </summary>
    public static Object ForReading;
    public static Object ForWriting;
    public static Object TristateFalse;
    public static Object WindowsFolder;
    public static ScriptFunction ReplaceFunction;
    /// <summary>
    /// Built once and kept across calls because of the null check in Run.
    /// </summary>
    internal static RegExpObject InstallDirRegex;
    public InstallPathUpdater (GlobalScope parent) : base(parent, parent.engine)
    {
    }
    /// <summary>
    /// Sets all shared state before any Replace call, since Replace reads FileSystem, ForReading,
    /// ForWriting, TristateFalse and T_INSTDIR_PAT from the static fields. Returns null in every
    /// case.
    /// </summary>
    public Object Run()
    {
        Import.JScriptImport("System", engine);
        if (InstallDirRegex == null)
        {
            // Matches the literal text [~INSTDIR~], with any run of asterisks directly before it
            // consumed as well. The third argument sets the global flag, so a later replace
            // changes every match in a file and not just the first.
            InstallDirRegex = engine.GetOriginalRegExpConstructor().Construct("\\*?\\[~INSTDIR~\\]", false, true, false);
        }
        // Registers Replace as a script function object with its locals and source text; Run
        // itself calls the static Replace method directly.
        ReplaceFunction = FunctionDeclaration.JScriptFunctionDeclaration(typeof(InstallPathUpdater).TypeHandle, 
                "Replace", 
                "Replace", 
                new String[] {
                    "pPath", 
                    "pReplStr"}, 
                new JSLocalField[] {
                    new JSLocalField(
                        "pPath", 
                        typeof(Object).TypeHandle, 
                        0x0), 
                    new JSLocalField(
                        "pReplStr", 
                        typeof(Object).TypeHandle, 
                        0x1), 
                    new JSLocalField(
                        "FileData", 
                        typeof(Object).TypeHandle, 
                        0x2), 
                    new JSLocalField(
                        "FileStr", 
                        typeof(Object).TypeHandle, 
                        0x3)}, 
                false, 
                false, 
                "function Replace(pPath/*str*/, pReplStr/*str*/)\r\n{\r\nvar FileData; /*TextStream*/\r\nvar FileStr; /*str*/\r\n\r\n   if" +
                " ( FSO.FileExists(pPath) )\r\n   {\r\n      FileData = FSO.OpenTextFile(pPath, ForReading, false, " +
                "TristateFalse);\r\n      FileStr = FileData.ReadAll();\r\n      FileData.Close();\r\n      FileStr " +
                "= FileStr.replace(T_INSTDIR_PAT, pReplStr);\r\n      FileData = FSO.OpenTextFile(pPath, ForWriti" +
                "ng, false, TristateFalse);\r\n      FileData.Write(FileStr);\r\n      FileData.Close();\r\n   }\r\n" +
                "}", 
                null, 
                engine);
        // The Equality objects get their operator from the numeric token code passed to the
        // constructor, and each result is used as written in the if tests below.
        LateBinding argCountBinding = new LateBinding("Length");
        Equality argCountEquality = new Equality(53);
        LateBinding specialFolderBinding = new LateBinding("GetSpecialFolder");
        LateBinding runtimeWinPathBinding = new LateBinding("Path");
        Equality runtimeWinPathEquality = new Equality(54);
        Equality modeEquality = new Equality(53);
        LateBinding compilerWinPathBinding = new LateBinding("Path");
        Equality compilerWinPathEquality = new Equality(54);
        T_ETACCOMPINI = "ETACCompiler.ini";
        T_RUNETACINI = "RunETAC.ini";
        T_INCLDIRLISTINI = "InclDirList.txt";
        T_INSTDIR_PAT = InstallDirRegex;
        ForReading = 1;
        ForWriting = 2;
        TristateFalse = 0;
        WindowsFolder = 0;
        // Element 0 is the program's own path, so index 1 holds the first user argument and index
        // 2 the second.
        CmdLineArgs = System.Environment.GetCommandLineArgs();
        argCountBinding.obj = Convert.ToObject(
            CmdLineArgs, engine);
        // Compares the Length of the argument array with 3; ArgStr and Mode are read only inside
        // this branch.
        if (argCountEquality.EvaluateEquality(
            argCountBinding.GetNonMissingValue(), 3))
        {
            ArgStr = LateBinding.CallValue(
                ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                CmdLineArgs, 
                new Object[] { 1 }, 
                false, 
                true, 
                engine);
            Mode = LateBinding.CallValue(
                ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                CmdLineArgs, 
                new Object[] { 2 }, 
                false, 
                true, 
                engine);
        }
        else
        {
            // An empty Mode matches neither "1"/"1u" nor "2"/"2u", so no file is touched. ArgStr
            // also stays unset on this path.
            Mode = "";
        }
        FileSystem = GlobalObject.ActiveXObject.CreateInstance(
            new Object[] { 
                "Scripting.FileSystemObject"
             });
        specialFolderBinding.obj = Convert.ToObject(
            FileSystem, engine);
        // GetSpecialFolder with WindowsFolder (0) returns a folder object. Its Path property is
        // read later before the Windows-folder copy of an ini file is patched.
        WinPath = specialFolderBinding.Call(
            new Object[] { WindowsFolder }, 
            false, 
            false, 
            engine);
        // Strict equality means Mode must be exactly one of these strings; for example "1U" or "
        // 1" falls through to the mode-2 test and then does nothing.
        if ( StrictEquality.JScriptStrictEquals(Mode, "1") 
                    || StrictEquality.JScriptStrictEquals(Mode, "1u") )
        {
            // With ArgStr "D:\App" this yields "D:\App\RunETAC.ini"; the next three calls patch
            // D:\App\RunETAC\RunETAC.ini, D:\App\RunETAC\Data\RunETAC.ini and
            // D:\App\RunETAC\Data\InclDirList.txt.
            Path = (Convert.ToString(ArgStr, true) + "\\" 
                        + Convert.ToString(T_RUNETACINI, true));
            Replace(
                ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                engine, 
                Path, 
                ArgStr);
            Path = (Convert.ToString(ArgStr, true) + "\\RunETAC\\" 
                        + Convert.ToString(T_RUNETACINI, true));
            Replace(
                ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                engine, 
                Path, 
                ArgStr);
            Path = (Convert.ToString(ArgStr, true) + "\\RunETAC\\Data\\" 
                        + Convert.ToString(T_RUNETACINI, true));
            Replace(
                ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                engine, 
                Path, 
                ArgStr);
            Path = (Convert.ToString(ArgStr, true) + "\\RunETAC\\Data\\" 
                        + Convert.ToString(T_INCLDIRLISTINI, true));
            Replace(
                ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                engine, 
                Path, 
                ArgStr);
            // A further test of Mode against "1" controls whether the RunETAC.ini in the Windows
            // folder is also patched.
            if (modeEquality.EvaluateEquality(Mode, "1"))
            {
                runtimeWinPathBinding.obj = Convert.ToObject(
                    WinPath, engine);
                // The Windows folder path is compared with the empty string before it is used as a
                // base. The path is built from WinPath, but the replacement text is still ArgStr.
                if (!runtimeWinPathEquality.EvaluateEquality(runtimeWinPathBinding.GetNonMissingValue(), ""))
                {
                    Path = (Convert.ToString(WinPath, true) + "\\" 
                                    + Convert.ToString(T_RUNETACINI, true));
                    Replace(
                        ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                        engine, 
                        Path, 
                        ArgStr);
                }
            }
        }
        else
        {
            // Mode "2" or "2u" selects the compiler's ini file, which is patched in the install
            // root, in ETACCompiler and in ETACCompiler\Data.
            if ( StrictEquality.JScriptStrictEquals(Mode, "2") 
                        || StrictEquality.JScriptStrictEquals(Mode, "2u") )
            {
                Path = (Convert.ToString(ArgStr, true) + "\\" 
                            + Convert.ToString(T_ETACCOMPINI, true));
                Replace(
                    ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                    engine, 
                    Path, 
                    ArgStr);
                Path = (Convert.ToString(ArgStr, true) + "\\ETACCompiler\\" 
                            + Convert.ToString(T_ETACCOMPINI, true));
                Replace(
                    ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                    engine, 
                    Path, 
                    ArgStr);
                Path = (Convert.ToString(ArgStr, true) + "\\ETACCompiler\\Data\\" 
                            + Convert.ToString(T_ETACCOMPINI, true));
                Replace(
                    ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                    engine, 
                    Path, 
                    ArgStr);
                // Mirrors the mode-1 branch: a further test against "2" controls the extra patch
                // of ETACCompiler.ini in the Windows folder.
                if (modeEquality.EvaluateEquality(Mode, "2"))
                {
                    compilerWinPathBinding.obj = Convert.ToObject(
                        WinPath, engine);
                    if (!compilerWinPathEquality.EvaluateEquality(compilerWinPathBinding.GetNonMissingValue(), ""))
                    {
                        Path = (Convert.ToString(WinPath, true) + "\\" 
                                        + Convert.ToString(T_ETACCOMPINI, true));
                        Replace(
                            ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), 
                            engine, 
                            Path, 
                            ArgStr);
                    }
                }
            }
        }
        return null;
    }
    [JSFunctionAttribute(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static void Replace(
                Object @this, 
                Microsoft.JScript.Vsa.VsaEngine engine, 
                Object pPath, 
                Object pReplStr)
    {
        Object FileData;
        Object FileStr;
        LateBinding fileExistsBinding = new LateBinding("FileExists");
        LateBinding openForReadingBinding = new LateBinding("OpenTextFile");
        LateBinding readAllBinding = new LateBinding("ReadAll");
        LateBinding closeReadingBinding = new LateBinding("Close");
        LateBinding replaceBinding = new LateBinding("replace");
        LateBinding openForWritingBinding = new LateBinding("OpenTextFile");
        LateBinding writeBinding = new LateBinding("Write");
        LateBinding closeWritingBinding = new LateBinding("Close");
        fileExistsBinding.obj = Convert.ToObject(
            FileSystem, engine);
        if (Convert.ToBoolean(
            fileExistsBinding.Call(
                new Object[] { pPath }, 
                false, 
                false, 
                engine), 
            true))
        {
            openForReadingBinding.obj = Convert.ToObject(
                FileSystem, engine);
            FileData = openForReadingBinding.Call(
                new Object[] { pPath, ForReading, false, TristateFalse }, 
                false, 
                false, 
                engine);
            readAllBinding.obj = Convert.ToObject(
                FileData, engine);
            FileStr = readAllBinding.Call(
                new Object[  ]{ }, 
                false, 
                false, 
                engine);
            closeReadingBinding.obj = Convert.ToObject(
                FileData, engine);
            // The read stream is closed before the same path is reopened for writing.
            closeReadingBinding.Call(
                new Object[  ]{ }, 
                false, 
                false, 
                engine);
            replaceBinding.obj = Convert.ToObject(
                FileStr, engine);
            // This is the script string replace method, so pReplStr is used as replacement text in
            // which $ sequences have special meaning. A path containing $ could therefore be
            // written out changed.
            FileStr = replaceBinding.Call(
                new Object[] { T_INSTDIR_PAT, pReplStr }, 
                false, 
                false, 
                engine);
            openForWritingBinding.obj = Convert.ToObject(
                FileSystem, engine);
            // Opening with ForWriting truncates the file, so the new text fully replaces the old
            // content and is not appended.
            FileData = openForWritingBinding.Call(
                new Object[] { pPath, ForWriting, false, TristateFalse }, 
                false, 
                false, 
                engine);
            writeBinding.obj = Convert.ToObject(
                FileData, engine);
            writeBinding.Call(
                new Object[] { FileStr }, 
                false, 
                false, 
                engine);
            closeWritingBinding.obj = Convert.ToObject(
                FileData, engine);
            closeWritingBinding.Call(
                new Object[  ]{ }, 
                false, 
                false, 
                engine);
        }
    }
}

public class Launcher
{
    public static void Main (String[ ] args)
    {
        // Creates the engine and global scope with references to the listed framework assemblies;
        // Run's Import of System resolves against these.
        GlobalScope globals = Microsoft.JScript.Vsa.VsaEngine.CreateEngineAndGetGlobalScope(true, 
                new String[] {
                    "mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", 
                    "System.Windows.Forms, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c" +
                    "561934e089", 
                    "System, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"});
        InstallPathUpdater updater = new InstallPathUpdater(globals);
        // Run gets its this-object from ScriptObjectStackTop, so the updater must be pushed before
        // Run and popped only after it returns.
        globals.engine.PushScriptObject(updater);
        updater.Run();
        globals.engine.PopScriptObject();
    }
}
