/*
 * Tests the MacSelector form, its static SetMac and its entry point against a Mono registry
 * redirected to a temporary folder. Store sets or removes the selected and custom address values
 * under the key. Open then shows a form, and the tests read its grid and controls by name. The
 * stored values are read back with Stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using sg_mac_selector;
using Xunit;

public class MacSelectorTests
{
	const string KEY = @"SOFTWARE\Melteto\VPN Client";
	/// <summary>
	/// Value holding the applied address; CUSTOM holds what the grid's Custom row shows.
	/// </summary>
	const string MAC = "DhcpHardwareAddress";
	const string CUSTOM = "DhcpHardwareAddressCustom";
	static readonly string sRegistry = Path.Combine(Path.GetTempPath(), "macselector-tests-" + Guid.NewGuid().ToString("N"));

	// Mono reads MONO_REGISTRY_PATH at its first registry access; this runs before any. The folder
	// goes when xunit unloads the test domain.
	static MacSelectorTests()
	{
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", sRegistry);
		AppDomain.CurrentDomain.DomainUnload += (s, e) => Directory.Delete(sRegistry, true);
	}

	public MacSelectorTests()
	{
		// Recreated for every test because MissingRegistryKeyIsReported deletes the whole key.
		Registry.LocalMachine.CreateSubKey(KEY).Close();
	}

	static void Store(string mac, string custom)
	{
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY, true))
		{
			// Passing false makes a missing value no error. A null argument leaves that value
			// absent afterward.
			key.DeleteValue(MAC, false);
			key.DeleteValue(CUSTOM, false);
			if (mac != null) key.SetValue(MAC, mac);
			if (custom != null) key.SetValue(CUSTOM, custom);
		}
	}

	static string Stored(string name)
	{
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY))
		{
			return (string) key.GetValue(name);
		}
	}

	static MacSelector Open(string mac, string custom)
	{
		Store(mac, custom);
		MacSelector form = new MacSelector();
		form.Show();
		return form;
	}

	static DataGridView Grid(Form form)
	{
		return (DataGridView) form.Controls["mGridInfo"];
	}

	static string[] Rows(Form form)
	{
		// Each row becomes "name=address", for example "Custom=<Edit>" for an unedited custom row.
		return Grid(form).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value).ToArray();
	}

	static void Apply(Form form, int row)
	{
		Grid(form).Rows[row].Selected = true;
		((Button) form.Controls["mButtonOk"]).PerformClick();
	}

	[Fact]
	public void CommandLineStoresAddressAsGiven()
	{
		Store(null, null);
		// Calls the assembly's entry point with one argument. It returns 0 for a full address and
		// 1 for a short one, and the rejected call leaves the stored value as it was.
		Func<string, object> main = arg => typeof(MacSelector).Assembly.EntryPoint.Invoke(null, new object[] { new[] { arg } });
		Assert.Equal(0, main("00-1a-2B-3C-4D-5E"));
		Assert.Equal(1, main("00-1a-2B"));
		Assert.Equal("00-1a-2B-3C-4D-5E", Stored(MAC));
	}

	[Fact]
	public void WindowListsAdaptersAndAppliesSelection()
	{
		string[] rows;
		using (MacSelector form = Open(null, null))
		{
			rows = Rows(form);
			Assert.Equal("Custom=<Edit>", rows.Last());
			// The Custom row is always last, so this applies the last adapter.
			Apply(form, rows.Length - 2);
			string mac = rows[rows.Length - 2].Split('=')[1];
			Assert.Equal(mac, Stored(MAC));
			Assert.Equal(mac, form.Controls["mTextMac"].Text);
			Assert.False(form.Controls["mButtonOk"].Enabled);
		}
		using (MacSelector form = new MacSelector())
		{
			// A new form lists the stored adapter first.
			Assert.Equal(rows[rows.Length - 2], Rows(form)[0]);
			Assert.Equal("Custom=<Edit>", Rows(form).Last());
		}
	}

	[Fact]
	public void EditedCustomRowIsApplied()
	{
		using (MacSelector form = Open(null, null))
		{
			DataGridView grid = Grid(form);
			int custom = grid.Rows.Count - 1;
			grid.CurrentCell = grid.Rows[custom].Cells[1];
			grid.BeginEdit(true);
			// Lowercase input with colons is stored uppercased in both values.
			grid.EditingControl.Text = "00:1a:2b:3c:4d:5e";
			grid.EndEdit();
			Apply(form, custom);
			Assert.Equal("00:1A:2B:3C:4D:5E", Stored(MAC));
			Assert.Equal("00:1A:2B:3C:4D:5E", Stored(CUSTOM));
			Assert.Equal("00:1A:2B:3C:4D:5E", form.Controls["mTextMac"].Text);
		}
	}

	[Theory]
	[InlineData("00-1a-2B-3C-4D-5E", true)]
	[InlineData("001A2B3C4D5E", true)]
	[InlineData("0:0:1a-2b::3c4d5e-", true)]
	[InlineData("", false)]
	[InlineData("<Edit>", false)]
	[InlineData("00-1a-2B", false)]
	[InlineData("00-1a-2B-3C-4D-5E-6F", false)]
	[InlineData("00-1g-2B-3C-4D-5E", false)]
	[InlineData("00 1a 2B 3C 4D 5E", false)]
	public void OnlyTwelveHexDigitsWithSeparatorsAreValid(string mac, bool valid)
	{
		Store("00-00-00-00-00-01", null);
		// SetMac returns null on success and a message otherwise. An invalid address keeps the
		// earlier value stored.
		Assert.Equal(valid ? null : "The MAC address is invalid", MacSelector.SetMac(mac));
		Assert.Equal(valid ? mac : "00-00-00-00-00-01", Stored(MAC));
	}

	[Fact]
	public void RowOrderFollowsStoredSelection()
	{
		string[] adapters;
		using (MacSelector form = new MacSelector())
		{
			adapters = Rows(form).Take(Rows(form).Length - 1).ToArray();
		}
		string last = adapters.Last();
		using (MacSelector form = Open(last.Split('=')[1], "00:11:22:33:44:55"))
		{
			// If the stored address is the last adapter, that adapter moves to the top and the
			// others keep their order, with Custom last. If the stored address equals the custom
			// one, Custom comes first.
			Assert.Equal(new[] { last }.Concat(adapters.Take(adapters.Length - 1)).Concat(new[] { "Custom=00:11:22:33:44:55" }), Rows(form));
		}
		using (MacSelector form = Open("00:11:22:33:44:55", "00:11:22:33:44:55"))
		{
			Assert.Equal(new[] { "Custom=00:11:22:33:44:55" }.Concat(adapters), Rows(form));
		}
	}

	[Fact]
	public void MissingRegistryKeyIsReported()
	{
		using (MacSelector form = Open(null, null))
		{
			// The key is deleted after the form has loaded. SetMac's message has no period, while
			// the status strip's text ends with one.
			Registry.LocalMachine.DeleteSubKeyTree(KEY);
			Assert.Equal("The Windows registry subkey does not exist", MacSelector.SetMac("001A2B3C4D5E"));
			Apply(form, 0);
			Assert.Equal("The Windows registry subkey does not exist.", ((StatusStrip) form.Controls["mStrip"]).Items["mStatus"].Text);
		}
	}
}
