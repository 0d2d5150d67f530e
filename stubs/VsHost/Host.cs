// Stand-in for Visual Studio: loads the add-in that VTuneAddin.AddIn beside this exe names, hands
// OnConnection an automation model of a solution file, and runs one of the add-in's commands as a
// click on its Tools bar button would.
//   VsHost.exe SOLUTION.xml COMMAND
// SOLUTION.xml: <Solution Configuration StartupProject> holding <Project UniqueName Language IsDirty
// FullPath OutputFileName> elements, each holding <Configuration Name OutputPath StartProgram
// StartArguments> (C#/VB) or <Configuration Name TargetPath Command CommandArguments> (C++).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Extensibility;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VsHost
{
	public class Host
	{
		/// <summary>The Tools bar's button captions, top first.</summary>
		public List<string> ToolsBar = new List<string>();
		/// <summary>The full names of the commands the add-in has registered.</summary>
		public List<string> Commands = new List<string>();
		public string ProgID;
		public object AddIn;
		XElement solution;

		/// <summary>Loads the add-in and connects it to the solution in solutionFile.</summary>
		public Host(string solutionFile)
		{
			string folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
			XElement registration = XElement.Load(Path.Combine(folder, "VTuneAddin.AddIn"));
			ProgID = Setting(registration, "FullClassName");
			AddIn = Assembly.LoadFrom(Path.Combine(folder, Setting(registration, "Assembly"))).CreateInstance(ProgID);
			solution = XElement.Load(solutionFile);
			Array custom = new object[0];
			((IDTExtensibility2)AddIn).OnConnection(Dte(), ext_ConnectMode.ext_cm_Startup, Model.Of<EnvDTE.AddIn>(new Table { { "ProgID", ProgID } }), ref custom);
		}

		/// <summary>Asks the command's status and, when it is enabled, executes it; returns handled.</summary>
		public bool Run(string command, out vsCommandStatus status)
		{
			IDTCommandTarget target = (IDTCommandTarget)AddIn;
			object text = null, varIn = null, varOut = null;
			bool handled = false;
			status = vsCommandStatus.vsCommandStatusUnsupported;
			target.QueryStatus(ProgID + "." + command, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
				target.Exec(ProgID + "." + command, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			return handled;
		}

		public void Unload()
		{
			Array custom = new object[0];
			((IDTExtensibility2)AddIn).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		static string Setting(XElement registration, string name)
		{
			return registration.Descendants().First(e => e.Name.LocalName == name).Value;
		}

		static string Value(XElement element, string name)
		{
			return element == null ? "" : (string)element.Attribute(name) ?? "";
		}

		_DTE Dte()
		{
			CommandBar tools = Model.Of<CommandBar>(new Table());
			return Model.Of<_DTE>(new Table {
				{ "Commands", Model.Of<EnvDTE.Commands>(new Table { { "AddNamedCommand", new Call(a => AddNamedCommand((string)a[1], (string)a[2])) } }) },
				{ "CommandBars", Model.Of<_CommandBars>(new Table { { "Item", new Call(a => (string)a[0] == "Tools" ? tools : null) } }) },
				{ "Solution", Solution() } });
		}

		Command AddNamedCommand(string name, string caption)
		{
			string fullName = ProgID + "." + name;
			Commands.Add(fullName);
			return Model.Of<Command>(new Table {
				{ "AddControl", new Call(a => { ToolsBar.Insert(Math.Min((int)a[1] - 1, ToolsBar.Count), caption); return Model.Of<CommandBarControl>(new Table()); }) },
				{ "Delete", new Call(a => { Commands.Remove(fullName); ToolsBar.Remove(caption); return null; }) } });
		}

		Solution Solution()
		{
			string startup = (string)solution.Attribute("StartupProject");
			List<Project> projects = solution.Elements("Project").Select(Project).ToList();
			// Projects.Item here takes only a 1-based int index, unlike Visual Studio, whose
			// Projects.Item also accepts a project's name.
			return Model.Of<Solution>(new Table {
				{ "SolutionBuild", Model.Of<SolutionBuild>(new Table { { "StartupProjects", startup == null ? null : new object[] { startup } } }) },
				{ "Projects", Model.Of<Projects>(new Table { { "Count", projects.Count }, { "Item", new Call(a => projects[(int)a[0] - 1]) } }) } });
		}

		Project Project(XElement project)
		{
			XElement active = project.Elements("Configuration").FirstOrDefault(c => Value(c, "Name") == Value(solution, "Configuration"));
			List<VCConfiguration> configurations = project.Elements("Configuration").Select(VCConfiguration).ToList();
			return Model.Of<Project>(new Table {
				{ "UniqueName", Value(project, "UniqueName") },
				{ "IsDirty", Value(project, "IsDirty") == "true" },
				{ "CodeModel", Model.Of<CodeModel>(new Table { { "Language", Value(project, "Language") } }) },
				{ "Properties", Properties(project) },
				{ "ConfigurationManager", Model.Of<ConfigurationManager>(new Table { { "ActiveConfiguration", Model.Of<Configuration>(new Table {
					{ "ConfigurationName", Value(active, "Name") }, { "Properties", Properties(active) } }) } }) },
				{ "Object", Model.Of<VCProject>(new Table { { "Configurations", Model.Of<IVCCollection>(new Table {
					{ "Count", configurations.Count }, { "Item", new Call(a => configurations[(int)a[0] - 1]) } }) } }) } });
		}

		static Properties Properties(XElement element)
		{
			// A property name missing from the element gives a Property whose Value is "", unlike
			// Visual Studio, where Properties.Item throws for a name the object lacks.
			return Model.Of<Properties>(new Table { { "Item", new Call(a => Model.Of<Property>(new Table { { "Value", Value(element, (string)a[0]) } })) } });
		}

		static VCConfiguration VCConfiguration(XElement configuration)
		{
			// Evaluate fills each $(Name) only from this configuration's XML attribute of that
			// name, "" when it is absent, where Visual Studio resolves its own build macros; with
			// OutDir="out/", "$(OutDir)Runner.exe" gives "out/Runner.exe".
			Func<string, string> evaluate = text => Regex.Replace(text, @"\$\((\w+)\)", m => Value(configuration, m.Groups[1].Value));
			return Model.Of<VCConfiguration>(new Table {
				{ "ConfigurationName", Value(configuration, "Name") },
				{ "PrimaryOutput", evaluate("$(TargetPath)") },
				{ "DebugSettings", Model.Of<VCDebugSettings>(new Table { { "Command", Value(configuration, "Command") }, { "CommandArguments", Value(configuration, "CommandArguments") } }) },
				{ "Evaluate", new Call(a => evaluate((string)a[0])) } });
		}

		public static void Main(string[] args)
		{
			Host host = new Host(args[0]);
			Console.WriteLine("Tools bar: " + string.Join(" | ", host.ToolsBar));
			vsCommandStatus status;
			bool handled = host.Run(args[1], out status);
			Console.WriteLine(host.ProgID + "." + args[1] + ": " + ((status & vsCommandStatus.vsCommandStatusSupported) != 0 ? "supported" : "not supported")
				+ ((status & vsCommandStatus.vsCommandStatusEnabled) != 0 ? ", enabled" : ""));
			if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
				Console.WriteLine("handled: " + handled);
			host.Unload();
			Console.WriteLine("Tools bar: " + string.Join(" | ", host.ToolsBar));
		}
	}
}
