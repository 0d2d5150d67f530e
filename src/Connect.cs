/*
 * Adds three Tools-menu commands to the IDE that start the VTune analyzer, either on its own or
 * aimed at the build output of the solution's startup project. OnConnection registers the
 * commands, and QueryStatus keeps them enabled. Exec first finds the analyzer executable in the
 * registry. It then reads the startup project's output, start program and arguments into shared
 * string fields, through the C#/VB or C++ parser. HandleSampling or HandleCallGraph turn those
 * fields into a command line and start the process. The parsers must run before the handlers, and
 * the fields keep their values from one command to the next.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Extensibility;
using EnvDTE;

namespace VTuneAddin
{
	/// <summary>The object for implementing an Add-in.</summary>
	/// <seealso class='IDTExtensibility2' />
	[GuidAttribute("8D39F41D-C8DB-4BAA-85F6-4995A2295713"), ProgId("VTuneAddin.Connect")]
	public class Connect : IDTExtensibility2, IDTCommandTarget
	{
		/// <summary>
		/// Filled only by ParseCSharpAndVBProjects, where the three are joined to form AppFileName.
		/// </summary>
		string OutputPath,FullPath,OutputFileName;
        string VTuneLocation;
		string RunVTune;
		/// <summary>
		/// Reset by Exec from the chosen project's IsDirty flag. When true, both handlers ask
		/// before launching.
		/// </summary>
		bool ProjectDirty = false;
		_DTE m_ApplicationObject;
		AddIn m_AddInInstance;
		/// <summary>
		/// Set by Exec from which registry lookup succeeded. It selects which switch syntax the
		/// handlers build.
		/// </summary>
		bool HasVTune6;
		Command VTuneSamplingCommand;
		Command VTuneCallgraphCommand;
		Command LaunchVtuneCommand;
        /// <summary>
        /// The plain file names are passed to File.Exists. The other names hold the same values
        /// wrapped in double quotes for the command line. An empty value quoted is two characters
        /// long, which is why the handlers test Length &gt; 2 to mean "present".
        /// </summary>
        string StartProgram="", ProgramArguments="", AppName="", StartProgramFileName="", AppFileName="";
		/// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
		public Connect()
		{
		}


		/// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
		/// <param term='application'>Root object of the host application.</param>
		/// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param term='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			// The host and add-in objects are kept in fields because AddNamedCommand needs the
			// add-in, and Exec later reads the solution through the host.
			m_ApplicationObject = (_DTE)application;
			m_AddInInstance = (AddIn)addInInst;

            EnvDTE.Commands cmds  = m_ApplicationObject.Commands;
            Microsoft.VisualStudio.CommandBars._CommandBars cbars = (Microsoft.VisualStudio.CommandBars._CommandBars)m_ApplicationObject.CommandBars;
            Microsoft.VisualStudio.CommandBars.CommandBar toolsBar  = cbars["Tools"];


			// Each command is registered in its own try block, so one failed registration does not
			// stop the others. When a call throws, its command field stays null, and
			// OnDisconnection skips it.
			try
			{                
				// Empty context list passed by reference, as AddNamedCommand requires.
				object []contextGUIDS = new object[] { };
				VTuneSamplingCommand = cmds.AddNamedCommand(m_AddInInstance,
					  "Sampling", "Sampling and Counter Monitor", "Run VTune™ Performance Analyzer Quick Performance Analysis on your aplication", true ,12, ref contextGUIDS,
					  (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled);

                VTuneSamplingCommand.AddControl(toolsBar, 1);
			}
			catch(System.Exception )
			{
			}
            
            try
            {
                object[] contextGUIDS = new object[] { };
                VTuneCallgraphCommand = cmds.AddNamedCommand(m_AddInInstance,
                    "CallGraph", "Call Graph", "Run VTune™ Performance Analyzer Call Graph on your aplication", true, 12, ref contextGUIDS,
                    (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled);

                VTuneCallgraphCommand.AddControl(toolsBar, 1);
            }
            catch (System.Exception)
            {
            }
            try
            {
                object[] contextGUIDS = new object[] { };
                LaunchVtuneCommand = cmds.AddNamedCommand(m_AddInInstance,
                    "VTune", "Launch VTune™ Performance Analyzer ", "Launch VTune™ Performance Analyzer", true, 12, ref contextGUIDS,
                    (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled);
                LaunchVtuneCommand.AddControl(toolsBar, 1);

            }
            catch (System.Exception)
            {
            }
		}

		/// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
		/// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{
			// Deletes only the commands whose registration succeeded, as the null checks show.
			if (VTuneSamplingCommand != null)
				VTuneSamplingCommand.Delete();
			if (VTuneCallgraphCommand != null)
				VTuneCallgraphCommand.Delete();
			if (LaunchVtuneCommand != null)
				LaunchVtuneCommand.Delete();
		}

		/// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection of Add-ins has changed.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}

		/// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{

		}

		/// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
		/// <param term='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
		}

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
		/// <param term='commandName'>The name of the command to determine state for.</param>
		/// <param term='neededText'>Text that is needed for the command.</param>
		/// <param term='status'>The state of the command in the user interface.</param>
		/// <param term='commandText'>Text requested by the neededText parameter.</param>
		/// <seealso class='Exec' />
		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
		{
			// Sets status only when no text is requested, and only for the three names this add-in
			// registers. Any other name leaves status as the caller passed it.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				// Full command names are the add-in's ProgId followed by the short names given to
				// AddNamedCommand, so they must stay in step with both.
				if(commandName == "VTuneAddin.Connect.Sampling" || commandName == "VTuneAddin.Connect.CallGraph"|| commandName == "VTuneAddin.Connect.VTune" )
					status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
			}
		}


        /// <summary>
        /// Shared by both handlers whenever a target file found in the project settings does not
        /// exist on disk. The handler returns right after it.
        /// </summary>
        private void AskUserToRebuild()
        {
            System.Windows.Forms.MessageBox.Show("Some files in the projects configuration are missing. Please rebuild and try again.", "Critical Error !");
        }
        /// <summary>
        /// Builds the sampling command line from the fields the project parser filled. Every
        /// referenced file is checked to exist before anything starts, and the user is asked about
        /// an out-of-date project last. Any failed check returns without launching.
        /// </summary>
        private void HandleSampling()
        {
            string ExecCommand;
           
			// Older analyzer syntax: a start program, if set, comes first, and the project output
			// is added after it as a module. Example: start program C:\host.exe, output C:\app.dll
			// and argument -x give: /S "C:\host.exe" /M "C:\app.dll" /P "-x".
			if(!HasVTune6)
			{                              
            // StartProgram is either empty or, from the C#/VB parser, two quote characters, when
            // no start program is set. Both fail this test.
            if(StartProgram.Length > 2)
            {
               
                if(File.Exists(StartProgramFileName) == false)
                {
                    AskUserToRebuild();
                    return;
                }
                ExecCommand = "/S " + StartProgram;                    
                if (AppName.Length > 2)
                {
                    if (File.Exists(AppFileName) == false)
                    {
                        AskUserToRebuild();
                        return;
                    }
                    ExecCommand = ExecCommand + " /M " + AppName;
                }
            }
            else
            {
                // Without a start program the project output itself is the target, so it must
                // exist.
                if(File.Exists(AppFileName) == false)
                {
                    AskUserToRebuild();
                    return;                    
                }
                ExecCommand = "/S" + AppName;
            }            

            // Arguments are appended only when non-empty; the quoted empty string "" has length 2.
            if (ProgramArguments.Length > 2)
                ExecCommand = ExecCommand + " /P " + ProgramArguments;
			}
			
			else
			{
                // Newer analyzer syntax: a fixed prefix, then the same start-program-or-output
                // choice with different switch spellings. If neither a start program nor an output
                // name is present, only the prefix and any arguments are sent.
                ExecCommand = "/W\"QPA\" /V\"S\" ";
                if(StartProgram.Length > 2)
                {
                    if (File.Exists(StartProgramFileName) == false)
                    {
                        AskUserToRebuild();
                        return;
                    }
                    ExecCommand = ExecCommand + " /A" + StartProgram;
                    if (AppName.Length > 2)
                    {
                        if (File.Exists(AppFileName) == false)
                        {
                            AskUserToRebuild();
                            return;
                        }
                        ExecCommand = ExecCommand + " /M" + AppName;
                    }
                }
                else
                {
                    // Unlike the older-syntax branch, the output is checked and added only when
                    // AppName is present.
                    if (AppName.Length > 2)
                    {
                        if (File.Exists(AppFileName) == false)
                        {
                            AskUserToRebuild();
                            return;
                        }
                        ExecCommand = ExecCommand + " /A" + AppName;
                    }
                }
                if (ProgramArguments.Length > 2)
                    ExecCommand = ExecCommand + " /P" + ProgramArguments;
			
			}
            // ProjectDirty was set by Exec from the startup project just before this call.
            // Answering anything but Yes cancels the launch.
            if (ProjectDirty == true)
            {
                System.Windows.Forms.DialogResult Res = System.Windows.Forms.MessageBox.Show("The project is not up-to-date. Do you want to launch VTune(tm) anyway?", "Warning", System.Windows.Forms.MessageBoxButtons.YesNo);
                if (Res != System.Windows.Forms.DialogResult.Yes)
                    return;               
            }

            // RunVTune is the executable path that Exec found in the registry.
            System.Diagnostics.Process.Start(RunVTune, ExecCommand);
        }

        /// <summary>
        /// Builds the call-graph command line in the same way as HandleSampling; only the leading
        /// switches differ. The same existence checks and dirty-project prompt apply.
        /// </summary>
        private void HandleCallGraph()
        {
            string ExecCommand;
            
            
			// Older syntax. Example: start program C:\host.exe and output C:\app.dll give: /C
			// "C:\host.exe" /M "C:\app.dll".
			if(!HasVTune6)
			{
            if(StartProgram.Length > 2)
            {
                if (File.Exists(StartProgramFileName) == false)
                {
                    AskUserToRebuild();
                    return;
                }
                ExecCommand = " /C " + StartProgram;
                if (AppName.Length > 2)
                {
                    if (File.Exists(AppFileName) == false)
                    {
                        AskUserToRebuild();
                        return;
                    }
                    ExecCommand = ExecCommand + " /M " + AppName;
                }
            }
            else
            {
                if (File.Exists(AppFileName) == false)
                {
                    AskUserToRebuild();
                    return;
                }
                ExecCommand = "/C" + AppName;
            }

            if (ProgramArguments.Length > 2)
                ExecCommand = ExecCommand + " /P " + ProgramArguments;
			}
			else
			{
                // Newer syntax prefix; the rest of this branch matches the sampling handler's
                // newer-syntax branch.
                ExecCommand = "/W\"QPA\" /V\"C\" ";
                if(StartProgram.Length > 2)
                {
                    if (File.Exists(StartProgramFileName) == false)
                    {
                        AskUserToRebuild();
                        return;
                    }
                    ExecCommand = ExecCommand + " /A" + StartProgram;
                    if (AppName.Length > 2)
                    {
                        if (File.Exists(AppFileName) == false)
                        {
                            AskUserToRebuild();
                            return;
                        }
                        ExecCommand = ExecCommand + " /M" + AppName;
                    }
                }
                else
                {
                    if (AppName.Length > 2)
                    {
                        if (File.Exists(AppFileName) == false)
                        {
                            AskUserToRebuild();
                            return;
                        }
                        ExecCommand = ExecCommand + " /A" + AppName;
                    }
                }
                if (ProgramArguments.Length > 2)
                    ExecCommand = ExecCommand + " /P" +   ProgramArguments ;			
                
            }
            // Same confirmation as in HandleSampling, asked after all file checks have passed.
            if (ProjectDirty == true)
            {
                System.Windows.Forms.DialogResult Res = System.Windows.Forms.MessageBox.Show("The project is not up-to-date. Do you want to launch VTune(tm) anyway?", "Warning", System.Windows.Forms.MessageBoxButtons.YesNo);
                if (Res != System.Windows.Forms.DialogResult.Yes)
                    return;
            }


            System.Diagnostics.Process.Start(RunVTune, ExecCommand);
        }
       
    
       
        
        /// <summary>
        /// Reads the active configuration's debug settings and output location for a C# or VB
        /// project. It sets the plain and quoted fields that the handlers use.
        /// </summary>
        private void ParseCSharpAndVBProjects(EnvDTE.Project FirstProj)
        {
            // Property values are converted with ToString, so an empty setting becomes "". After
            // quoting it is two characters and is treated as absent.
            StartProgramFileName = FirstProj.ConfigurationManager.ActiveConfiguration.Properties.Item("StartProgram").Value.ToString();
            ProgramArguments = FirstProj.ConfigurationManager.ActiveConfiguration.Properties.Item("StartArguments").Value.ToString();
            OutputPath = FirstProj.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value.ToString();

            FullPath = FirstProj.Properties.Item("FullPath").Value.ToString();
            OutputFileName = FirstProj.Properties.Item("OutputFileName").Value.ToString();
            // Plain concatenation, so the path is well formed only when FullPath and OutputPath
            // end in a separator. Example: C:\proj\ + bin\Debug\ + app.exe.
            AppFileName = FullPath + OutputPath + OutputFileName;
            AppName = "\"" + AppFileName + "\"";
            StartProgram = "\"" + StartProgramFileName + "\"";
            // ProgramArguments is replaced by its quoted form, so it always has length 2 or more
            // after this method.
            ProgramArguments = "\"" + ProgramArguments + "\"";
        }

        /// <summary>
        /// Finds the VC configuration whose name matches the active configuration and takes its
        /// output and debug settings. If no name matches, every field keeps the value from the
        /// previous command.
        /// </summary>
        private void ParseCppProjects(EnvDTE.Project FirstProj)
        {
            Microsoft.VisualStudio.VCProjectEngine.VCProject proj = (Microsoft.VisualStudio.VCProjectEngine.VCProject)FirstProj.Object;
            EnvDTE.Configuration activeCfg = FirstProj.ConfigurationManager.ActiveConfiguration;
            Microsoft.VisualStudio.VCProjectEngine.IVCCollection cfgs = (Microsoft.VisualStudio.VCProjectEngine.IVCCollection)proj.Configurations;

            // The VC configuration collection is indexed from 1, hence the range 1 to Count.
            for (int i = 1; i <= cfgs.Count; ++i)
            {
                Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg = (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration)cfgs.Item(i);
                if (cfg.ConfigurationName == activeCfg.ConfigurationName)
                {
                    AppFileName = cfg.PrimaryOutput;
                    // Debug settings give the command and arguments that the IDE would use to
                    // start this configuration.
                    Microsoft.VisualStudio.VCProjectEngine.VCDebugSettings vcdebug = (Microsoft.VisualStudio.VCProjectEngine.VCDebugSettings)cfg.DebugSettings;
                    ProgramArguments = "\"" + vcdebug.CommandArguments + "\"";
                    if (ProgramArguments == null)
                        ProgramArguments = "";

                    // The debug command is compared in its evaluated form, since the raw setting may hold macros.
                    String evalString = cfg.Evaluate(vcdebug.Command);
                    // When the debug command is the project's own output, the output is launched
                    // directly. StartProgram is emptied so the handlers take the no-start-program
                    // path, and StartProgramFileName is left unchanged because nothing reads it
                    // then.
                    if (evalString == AppFileName)
                        StartProgram = "";
                    else
                    {
                        StartProgramFileName = evalString;
                        StartProgram = "\"" + evalString + "\"";
                    }
                    // The quoted output name is set only once a configuration matches; the loop
                    // then stops at the first match.
                    AppName = "\"" + AppFileName + "\"";
                    break;
                }

            }

        }

		/// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
		/// <param term='commandName'>The name of the command to execute.</param>
		/// <param term='executeOption'>Describes how the command should be run.</param>
		/// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
		/// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
		/// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{	
            
			// Only the launch command reports handled; the other commands leave it false.
			handled = false;

         
			// The analyzer's location is looked up on every call. The machine-wide App Paths entry
			// comes first, and its default value is the executable path. A missing key makes
			// OpenSubKey return null, so GetValue throws and control moves to the fallback.
			try
			{
				Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
				rk = rk.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\VTuneEnv.exe");
				RunVTune = rk.GetValue("").ToString();
				rk.Close();
				HasVTune6=true;
			}
			catch(System.Exception )
			{
                // Fallback to a per-user settings key holding the install directory. It marks the
                // older switch syntax for the handlers.
                try
                {
                    Microsoft.Win32.RegistryKey rk2 = Microsoft.Win32.Registry.CurrentUser;
                    rk2 = rk2.OpenSubKey("Software\\VB and VBA Program Settings\\VTune 4.0\\Globals");
                    VTuneLocation = rk2.GetValue("VTUNEDIR").ToString();
                    rk2.Close();
                    RunVTune = VTuneLocation + "\\VTune.Exe";
                    HasVTune6 = false;
                }
                catch (System.Exception)
                {
                    // Neither key was found, so no command runs.
                    System.Windows.Forms.MessageBox.Show("Failed to find VTune(tm) performance analyzer !", "Critical Error !");
                    return;
                }    
			}
           
			// Only the default execute option does anything; other options return with handled
			// false.
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				// The launch command starts the analyzer with no arguments and needs no open
				// project.
				if (commandName == "VTuneAddin.Connect.VTune")
				{
					handled = true;
                    System.Diagnostics.Process.Start(RunVTune);
					return;
				}

                

				_Solution DTE_Sol;
				DTE_Sol = m_ApplicationObject.Solution;

				Array startupProjects;
				// The startup project list can be empty or null when no solution is open, and then
				// nothing is parsed.
				startupProjects = (Array)DTE_Sol.SolutionBuild.StartupProjects;
				if(startupProjects == null || startupProjects.Length < 1)
					System.Windows.Forms.MessageBox.Show("You must have an open solution with a project to use this option!",
						"Invalid request");
				else
				{
					// Defaults to the first project in case no unique name matches the first
					// startup project.
					Project CurProj = DTE_Sol.Projects.Item(1);
					for(int i=1; i<= DTE_Sol.Projects.Count; i++)
					{
						string uniqueName = DTE_Sol.Projects.Item(i).UniqueName;
						// Matches the first startup project by UniqueName; any further startup
						// projects are ignored.
						if(uniqueName.CompareTo(startupProjects.GetValue(0)) == 0)
						{
							CurProj = DTE_Sol.Projects.Item(i);
							break;
						}
					}

                    // Copied into the field that both handlers read to decide whether to warn.
                    if(CurProj.IsDirty == true)
                        ProjectDirty = true;
                    else
                        ProjectDirty = false;

                    // Picks the parser by code-model language. Both parsers fill the same fields,
                    // so the handlers do not depend on the project kind.
                    if (CurProj.CodeModel.Language == CodeModelLanguageConstants.vsCMLanguageCSharp || CurProj.CodeModel.Language == CodeModelLanguageConstants.vsCMLanguageVB )
                    {
                        ParseCSharpAndVBProjects(CurProj);
                    }
                    else if (CurProj.CodeModel.Language == CodeModelLanguageConstants.vsCMLanguageVC)
                    {
                        ParseCppProjects(CurProj);
                    }
                    else
                    {
                        // Other project kinds stop here, before any handler runs.
                        System.Windows.Forms.MessageBox.Show("VTune currently does not handle projects of this kind");
                        return;
                    }


					// The project fields are fully set at this point, so each handler builds its
					// command line from the current startup project.
					if (commandName == "VTuneAddin.Connect.Sampling")
					{
                        HandleSampling();
					}

					// Checked separately from Sampling, and the two names are distinct, so at most
					// one handler runs.
					if (commandName == "VTuneAddin.Connect.CallGraph")
					{

                        HandleCallGraph();
						return;					
					}
						

				}
			}
		}
	
	}
}
