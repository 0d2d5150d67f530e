using EnvDTE;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VTuneAddin.Tests
{
	public class ConnectTests
	{
		// Job 2: the three commands are supported and enabled; other names and text queries are left alone.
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
			connect.QueryStatus("VTuneAddin.Connect.Sampling", vsCommandStatusTextWanted.vsCommandStatusTextWantedName, ref textQuery, ref text);
			Assert.Equal(vsCommandStatus.vsCommandStatusUnsupported, textQuery);
		}
	}
}
