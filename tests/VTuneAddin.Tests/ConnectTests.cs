using System;
using System.IO;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.Win32;
using VsHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VTuneAddin.Tests
{
	/// <summary>The add-in's jobs, run through the Visual Studio stand-in as it joins the add-in.</summary>
	public class ConnectTests : IDisposable
	{
		const string CSharp = CodeModelLanguageConstants.vsCMLanguageCSharp, Cpp = CodeModelLanguageConstants.vsCMLanguageVC;
		const string AppPaths = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\VTuneEnv.exe";
		const string OlderVTune = "Software\\VB and VBA Program Settings\\VTune 4.0\\Globals";
		/// <summary>
		/// Resolved from the test assembly's folder five levels up, so it depends on the build
		/// output layout.
		/// </summary>
		static readonly string VTuneFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConnectTests).Assembly.Location), "../../../../../stubs/vtune"));
		static readonly string VTuneEnv = Path.Combine(VTuneFolder, "VTuneEnv.exe");
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets a fresh random folder that
		/// Dispose deletes.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string App, Runner;
		string Caption;
		bool Handled;

		public ConnectTests()
		{
			Directory.CreateDirectory(folder);
			App = Path.Combine(folder, "App.exe");
			Runner = Path.Combine(folder, "Runner.exe");
			// Empty files, so that paths pointing at App and Runner exist; the rebuild test points
			// at Gone.exe instead, which does not.
			File.WriteAllText(App, "");
			File.WriteAllText(Runner, "");
			Environment.SetEnvironmentVariable("VTUNE_LOG", Path.Combine(folder, "vtune.log"));
			// Re-created for every test, since two tests delete it and Dispose leaves it alone.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AppPaths))
				key.SetValue("", VTuneEnv);
		}

		public void Dispose()
		{
			// The false argument keeps this from throwing in the tests that never created the
			// older key.
			Registry.CurrentUser.DeleteSubKeyTree(OlderVTune, false);
			Directory.Delete(folder, true);
		}

		/// <summary>Loads the add-in on a solution whose startup project App has these attributes and Debug configuration.</summary>
		Host Load(string project, string configuration, string startup = "StartupProject=\"App\"")
		{
			string file = Path.Combine(folder, "Solution.xml");
			// Release comes first and has no attributes, so the tests only pass when the add-in is
			// given the Debug configuration that the solution names. Passing "" as startup drops
			// StartupProject, and then StartupProjects is null.
			File.WriteAllText(file, "<Solution Configuration=\"Debug\" " + startup + "><Project UniqueName=\"App\" " + project
				+ "><Configuration Name=\"Release\" /><Configuration Name=\"Debug\" " + configuration + " /></Project></Solution>");
			return new Host(file);
		}

		string CSharpProject(string output = "App.exe")
		{
			// FullPath is the temp folder with a trailing slash, and OutputPath is empty, yet the
			// tests expect the module path to equal App.
			return "Language=\"" + CSharp + "\" FullPath=\"" + folder + "/\" OutputFileName=\"" + output + "\"";
		}

		static string CSharpConfiguration(string startProgram)
		{
			return "OutputPath=\"\" StartProgram=\"" + startProgram + "\" StartArguments=\"-n 3\"";
		}

		/// <summary>Runs the command as its button would, answering a message box with answer; returns what VTune was
		/// started with, or null when nothing started. Caption is the box's caption, null when none came.</summary>
		string[] Run(Host host, string command, DialogResult answer = DialogResult.OK)
		{
			string caption = null, log = Environment.GetEnvironmentVariable("VTUNE_LOG");
			bool done = false;
			// Cleared first because some tests call Run twice, and a log left by the first call
			// must not be read as the second's.
			File.Delete(log);
			System.Threading.Thread answering = new System.Threading.Thread(() =>
			{
				// Polls every 50 ms until one box's caption has been read or the command has
				// returned.
				while (!done && caption == null)
				{
					try
					{
						foreach (Form box in Application.OpenForms)
						{
							// The box belongs to the command's thread, so its caption is read
							// through Invoke. Setting DialogResult through BeginInvoke then closes
							// the modal box with the chosen answer.
							caption = (string)box.Invoke((Func<string>)(() => box.Text));
							box.BeginInvoke((Action)(() => box.DialogResult = answer));
						}
					}
					catch (Exception)
					{
						// The box is still opening (or closing): look again.
					}
					System.Threading.Thread.Sleep(50);
				}
			});
			answering.Start();
			vsCommandStatus status;
			Handled = host.Run(command, out status);
			// Set only after Run returns, so when no box ever came the thread stops and caption
			// stays null.
			done = true;
			answering.Join();
			Caption = caption;
			// The log may appear only after Run returns, so this polls up to 40 times at 50 ms,
			// about two seconds; null means nothing wrote it in that time.
			for (int wait = 0; wait < 40; wait++, System.Threading.Thread.Sleep(50))
				if (File.Exists(log) && new FileInfo(log).Length > 0)
					return File.ReadAllLines(log);
			return null;
		}

		// The three commands, and a button for each on the Tools bar, the last added on top.
		[Fact]
		public void LoadRegistersThreeCommandsWithButtons()
		{
			Host host = Load(CSharpProject(), CSharpConfiguration(""));
			Assert.Equal(new[] { "VTuneAddin.Connect.Sampling", "VTuneAddin.Connect.CallGraph", "VTuneAddin.Connect.VTune" }, host.Commands);
			// The captions run in reverse order to the commands, and the first caption keeps its
			// trailing space.
			Assert.Equal(new[] { "Launch VTune™ Performance Analyzer ", "Call Graph", "Sampling and Counter Monitor" }, host.ToolsBar);
		}

		// The three commands are supported and enabled; other names and text queries are left alone.
		[Fact]
		public void QueryStatusEnablesOnlyTheThreeCommands()
		{
			Connect connect = new Connect();
			object text = null;
			foreach (string name in new string[] { "Sampling", "CallGraph", "VTune" })
			{
				vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
				connect.QueryStatus("VTuneAddin.Connect." + name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
				Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled, status);
			}
			vsCommandStatus other = vsCommandStatus.vsCommandStatusUnsupported;
			connect.QueryStatus("VTuneAddin.Connect.Other", vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref other, ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, other);
			vsCommandStatus textQuery = vsCommandStatus.vsCommandStatusUnsupported;
			// The command name is a valid one here; only the text-wanted flag differs.
			connect.QueryStatus("VTuneAddin.Connect.Sampling", vsCommandStatusTextWanted.vsCommandStatusTextWantedName, ref textQuery, ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, textQuery);
		}

		[Fact]
		public void VTuneStartsVTuneWithNoArguments()
		{
			Assert.Equal(new[] { VTuneEnv }, Run(Load(CSharpProject(), CSharpConfiguration("")), "VTune"));
			Assert.True(Handled);
		}

		// The start program, with the project's output as the module.
		[Fact]
		public void SamplingStartsTheStartProgram()
		{
			// The StartArguments "-n 3" pass through after /P.
			Assert.Equal(new[] { VTuneEnv, "/WQPA", "/VS", "/A" + Runner, "/M" + App, "/P-n 3" }, Run(Load(CSharpProject(), CSharpConfiguration(Runner)), "Sampling"));
		}

		// No start program, so the project's output is the application.
		[Fact]
		public void CallGraphStartsTheProjectOutput()
		{
			// /VC here against /VS for Sampling, and the output becomes /A with no /M.
			Assert.Equal(new[] { VTuneEnv, "/WQPA", "/VC", "/A" + App, "/P-n 3" }, Run(Load(CSharpProject(), CSharpConfiguration("")), "CallGraph"));
		}

		[Fact]
		public void UnloadDeletesCommandsAndButtons()
		{
			Host host = Load(CSharpProject(), CSharpConfiguration(""));
			host.Unload();
			Assert.Empty(host.Commands);
			Assert.Empty(host.ToolsBar);
		}

		[Fact]
		public void VTuneNotInstalledStartsNothing()
		{
			// No older-VTune key exists either, so the add-in finds no VTune at all.
			Registry.LocalMachine.DeleteSubKeyTree(AppPaths);
			Assert.Null(Run(Load(CSharpProject(), CSharpConfiguration("")), "VTune"));
			Assert.Equal("Critical Error !", Caption);
		}

		[Fact]
		public void OlderVTuneTakesItsOwnSwitches()
		{
			Registry.LocalMachine.DeleteSubKeyTree(AppPaths);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OlderVTune))
				key.SetValue("VTUNEDIR", VTuneFolder);
			string older = Path.Combine(VTuneFolder, "VTune.Exe");
			// The older VTune takes each switch and its value as separate arguments, and its call
			// graph uses /C joined to the path.
			Assert.Equal(new[] { older, "/S", Runner, "/M", App, "/P", "-n 3" }, Run(Load(CSharpProject(), CSharpConfiguration(Runner)), "Sampling"));
			Assert.Equal(new[] { older, "/C" + App, "/P", "-n 3" }, Run(Load(CSharpProject(), CSharpConfiguration("")), "CallGraph"));
		}

		[Fact]
		public void NoStartupProjectStartsNothing()
		{
			Assert.Null(Run(Load(CSharpProject(), CSharpConfiguration(""), ""), "Sampling"));
			Assert.Equal("Invalid request", Caption);
		}

		[Fact]
		public void ProjectOfAnotherLanguageStartsNothing()
		{
			// Caption "" rather than null means a box did come, with an empty caption.
			Assert.Null(Run(Load("Language=\"{B5E9BD31-6D3E-4B5D-925E-8A43B79820B4}\"", ""), "Sampling"));
			Assert.Equal("", Caption);
		}

		[Fact]
		public void MissingOutputOrStartProgramAsksForRebuild()
		{
			// The output file is missing in the first case and the start program in the second;
			// each blocks the start.
			Assert.Null(Run(Load(CSharpProject("Gone.exe"), CSharpConfiguration("")), "Sampling"));
			Assert.Equal("Critical Error !", Caption);
			Assert.Null(Run(Load(CSharpProject(), CSharpConfiguration(Path.Combine(folder, "Gone.exe"))), "CallGraph"));
			Assert.Equal("Critical Error !", Caption);
		}

		[Fact]
		public void ProjectNotUpToDateStartsOnlyOnYes()
		{
			// The Warning box comes before anything starts: No leaves the log empty, and Yes
			// starts the same command line as a clean project.
			Assert.Null(Run(Load(CSharpProject() + " IsDirty=\"true\"", CSharpConfiguration("")), "Sampling", DialogResult.No));
			Assert.Equal("Warning", Caption);
			Assert.Equal(new[] { VTuneEnv, "/WQPA", "/VS", "/A" + App, "/P-n 3" }, Run(Load(CSharpProject() + " IsDirty=\"true\"", CSharpConfiguration("")), "Sampling", DialogResult.Yes));
			Assert.Equal("Warning", Caption);
		}

		[Fact]
		public void CppProjectStartsItsDebugCommandUnlessItIsTheOutput()
		{
			// In the first case Command evaluates to Runner inside the folder, which is not the
			// output, so it becomes /A with App as /M. When Command is $(TargetPath) itself, the
			// expected line has only /A.
			string project = "Language=\"" + Cpp + "\"", configuration = "OutDir=\"" + folder + "/\" TargetPath=\"" + App + "\" CommandArguments=\"-n 3\" Command=";
			Assert.Equal(new[] { VTuneEnv, "/WQPA", "/VS", "/A" + Runner, "/M" + App, "/P-n 3" }, Run(Load(project, configuration + "\"$(OutDir)Runner.exe\""), "Sampling"));
			Assert.Equal(new[] { VTuneEnv, "/WQPA", "/VS", "/A" + App, "/P-n 3" }, Run(Load(project, configuration + "\"$(TargetPath)\""), "Sampling"));
		}
	}
}
