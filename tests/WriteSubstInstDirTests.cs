/*
 * Each test gets a fresh temporary root: the constructor seeds every runtime and compiler file
 * plus both Windows copies with one template, Run starts the program on it, and AssertFiles
 * compares the files' bytes afterwards. Dispose deletes the whole root, so no test sees another's
 * files.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

// Runs the built program as its users start it, on an install tree and a Windows folder made in a
// temporary folder; the files are single-byte text with CR LF line ends.
public class WriteSubstInstDirTests : IDisposable
{
    const String Template = "Path=[~INSTDIR~]\\bin;[~INSTDIR~]\\lib\r\nInclude=*[~INSTDIR~]\\include\r\nName=Caf\u00e9\r\n";
    static readonly String[] RuntimeFiles = { "RunETAC.ini", "RunETAC/RunETAC.ini", "RunETAC/Data/RunETAC.ini", "RunETAC/Data/InclDirList.txt" };
    static readonly String[] CompilerFiles = { "ETACCompiler.ini", "ETACCompiler/ETACCompiler.ini", "ETACCompiler/Data/ETACCompiler.ini" };

    readonly String root = Directory.CreateTempSubdirectory().FullName;
    String Inst => Path.Combine(root, "inst");
    String Win => Path.Combine(root, "win");

    public WriteSubstInstDirTests()
    {
        foreach (String name in RuntimeFiles.Concat(CompilerFiles))
            Write(Path.Combine(Inst, name));
        Write(Path.Combine(Win, "RunETAC.ini"));
        Write(Path.Combine(Win, "ETACCompiler.ini"));
    }

    public void Dispose() => Directory.Delete(root, true);

    static void Write(String path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Latin1 keeps the é as one byte, matching the program's single-byte reading and writing,
        // so a byte-for-byte compare can catch any change in encoding.
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(Template));
    }

    void Run(params String[] args)
    {
        // The program's FileSystemObject takes the Windows folder from windir, so pointing it at
        // Win keeps the run inside the temporary root.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { Environment = { ["windir"] = Win } };
        start.ArgumentList.Add(typeof(InstallPathUpdater).Assembly.Location);
        foreach (String arg in args)
            start.ArgumentList.Add(arg);
        using Process program = Process.Start(start)!;
        program.WaitForExit();
        // Wrong arguments must also exit with 0, so the code alone cannot tell a skipped run from
        // a done one; the file checks do.
        Assert.Equal(0, program.ExitCode);
    }

    void AssertFiles(String folder, IEnumerable<String> names, bool rewritten)
    {
        // The starred form must be replaced first: "Include=*[~INSTDIR~]\include" becomes
        // "Include=<Inst>\include", dropping the star, while the reverse order would leave
        // "*<Inst>".
        String expected = rewritten ? Template.Replace("*[~INSTDIR~]", Inst).Replace("[~INSTDIR~]", Inst) : Template;
        foreach (String name in names)
            Assert.Equal(expected, Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(folder, name))));
    }

    [Theory]
    [InlineData("1", true)]
    [InlineData("1u", false)]
    public void RuntimeModeRewritesItsFilesAndSkipsAnAbsentOne(String mode, bool windowsCopy)
    {
        // Removing RunETAC/Data/RunETAC.ini checks that a missing file is skipped and not created.
        File.Delete(Path.Combine(Inst, RuntimeFiles[2]));
        Run(Inst, mode);
        AssertFiles(Inst, RuntimeFiles.Where(name => name != RuntimeFiles[2]), true);
        Assert.False(File.Exists(Path.Combine(Inst, RuntimeFiles[2])));
        AssertFiles(Win, new[] { "RunETAC.ini" }, windowsCopy);
        AssertFiles(Inst, CompilerFiles, false);
        AssertFiles(Win, new[] { "ETACCompiler.ini" }, false);
    }

    [Theory]
    [InlineData("2", true)]
    [InlineData("2u", false)]
    public void CompilerModeRewritesItsFiles(String mode, bool windowsCopy)
    {
        Run(Inst, mode);
        AssertFiles(Inst, CompilerFiles, true);
        AssertFiles(Win, new[] { "ETACCompiler.ini" }, windowsCopy);
        AssertFiles(Inst, RuntimeFiles, false);
        AssertFiles(Win, new[] { "RunETAC.ini" }, false);
    }

    [Theory]
    [InlineData("INST")]
    [InlineData("INST 1 2")]
    [InlineData("INST 3")]
    public void WrongArgumentsChangeNothing(String args)
    {
        // "INST" stands for the install path; the cases are too few arguments, too many, and an
        // unknown mode.
        Run(args.Split(' ').Select(arg => arg == "INST" ? Inst : arg).ToArray());
        AssertFiles(Inst, RuntimeFiles.Concat(CompilerFiles), false);
        AssertFiles(Win, new[] { "RunETAC.ini", "ETACCompiler.ini" }, false);
    }
}
