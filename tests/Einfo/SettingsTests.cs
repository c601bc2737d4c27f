/*
 * Checks the portal options that are stored as registry values: plain or encrypted storage, the
 * two caches in front of them, reading and saving the whole set, and how the credit-card vault
 * provider setting is derived. Stored reads a value straight from the CoRegValues and CoRegKeys
 * tables and skips both caches, so each test can compare what was written with what the options
 * return.
 */
using System.Collections.Generic;
using System.Web;
using DG.Common.Utils.Encryption;
using Globals;
using Xunit;
using RegValue = Globals.Environment.CoreDBUtils.CoRegValue;
using SubKey = Globals.Environment.CoreDBUtils.REG_SUBKEY_ENUM;

namespace Tests.Einfo
{
	public class SettingsTests : PortalTest
	{
		private static string Stored(string sKey, string sName)
		{
			return (string)Portal.Sql("SELECT v.Value FROM CoRegValues v JOIN CoRegKeys k ON k.KeyID = v.KeyID WHERE k.Name = '"
				+ sKey + "' AND v.Name = '" + sName + "'");
		}

		/// <summary>Drops both caches (the options' and the registry's), so values come from the database.</summary>
		private static void ClearCaches()
		{
			Configuration.SettingCacheClear();
			// The registry cache lives in the application state, so clearing only the options
			// cache still leaves old values to be served.
			HttpContext.Current.Application.Remove("_m_regValuesCache");
		}

		[Fact]
		public void Options_are_kept_in_the_registry_plain_or_encrypted()
		{
			Portal.Begin();
			string sName = Portal.Unique("Opt");
			Configuration.SetOption(sName, "plain value", false);
			// With true the value is stored encrypted, and the stored text differs from the plain
			// value.
			Configuration.SetOption(sName + "Pwd", "s3cret", true);
			Configuration.SetOption(sName + "Flag", "1", false);

			Assert.Equal("plain value", Stored("e-info", sName));
			string sCipher = Stored("e-info", sName + "Pwd");
			Assert.NotEqual("s3cret", sCipher);
			// The stored text decrypts back to the original value with the same helper and key
			// name.
			Assert.Equal("s3cret", new RijndaelHelper("Config").Decrypt(sCipher));

			ClearCaches();
			Assert.Equal("plain value", Configuration.GetOption(sName));
			Assert.Equal("s3cret", Configuration.GetOption(sName + "Pwd", true));
			Assert.True(Configuration.GetOptionBool(sName + "Flag"));
			// GetOptionBool is true for "1" and false for other text, and an unset option reads as
			// an empty string.
			Assert.False(Configuration.GetOptionBool(sName));
			Assert.Equal("", Configuration.GetOption(sName + "Unset"));
		}

		[Fact]
		public void Options_are_served_from_the_caches_until_they_are_cleared()
		{
			Portal.Begin();
			string sName = Portal.Unique("Cached");
			Configuration.SetOption(sName, "one", false);
			// The database row is changed behind both caches.
			Portal.Sql("UPDATE CoRegValues SET Value = 'two' WHERE Name = '" + sName + "'");

			Assert.Equal("one", Configuration.GetOption(sName));
			Configuration.SettingCacheClear();
			// The value is still "one" because the registry cache answers once only the options
			// cache is cleared.
			Assert.Equal("one", Configuration.GetOption(sName));
			ClearCaches();
			Assert.Equal("two", Configuration.GetOption(sName));
		}

		[Fact]
		public void All_settings_are_read_and_saved_as_a_set()
		{
			Portal.Begin();
			string sName = Portal.Unique("Set");
			Configuration.SetOption(sName, "a", false);

			Dictionary<string, RegValue> all = Configuration.Settings.GetAllSettings();
			Assert.Equal("a", all[sName].sValue);
			// Values set through SetOption are stored with type S.
			Assert.Equal("S", all[sName].sType);

			all[sName].sValue = "b";
			// An entry added to the dictionary is created on save with the type it carries.
			all[sName + "Count"] = new RegValue { sName = sName + "Count", sType = "I4", sValue = "7" };
			Configuration.Settings.SaveAllSettings(all);

			Assert.Equal("b", Configuration.GetOption(sName));
			Assert.Equal("7", Stored("e-info", sName + "Count"));
			Assert.Equal("I4", Configuration.Settings.GetAllSettings()[sName + "Count"].sType);
			// Writing a currency value under the e-info key throws an ApplicationException.
			Assert.Throws<System.ApplicationException>(() => Globals.Environment.CoreDBUtils.SetRegValueEZCurrency(SubKey.cfgeInfo, sName + "Fee", (DG.DB.currency)9.5));
		}

		[Fact]
		public void The_vault_provider_is_set_unless_disabled()
		{
			Portal.Begin();
			try
			{
				Globals.Environment.CoreDBUtils.SetRegValueEZInt(SubKey.cfgAR, "CCVaultID", 6);
				Assert.Equal(6, Configuration.Settings.CCVaultProviderID);
				Assert.True(Configuration.Settings.CCVaultProviderIsSet);

				// Listing the provider's ID among the disabled ones, separated by comma and space,
				// makes the ID read as 0, and removing it from the list brings 6 back.
				Configuration.SetOption("DisabledVaultProviders", "1, 6", false);
				Assert.Equal(0, Configuration.Settings.CCVaultProviderID);
				Configuration.SetOption("DisabledVaultProviders", "1", false);
				Assert.Equal(6, Configuration.Settings.CCVaultProviderID);

				Configuration.SetOption("DisableCreditCardFunctions", "1", false);
				// With credit-card functions disabled, the provider no longer counts as set.
				Assert.False(Configuration.Settings.CCVaultProviderIsSet);
				Configuration.SetOption("DisableCreditCardFunctions", "0", false);

				Globals.Environment.CoreDBUtils.SetRegValueEZInt(SubKey.cfgAR, "CCVaultID", (int)DG.Utils.CoEzSecurity.CoResourceCenter.enmProcessor.eiQuantex);
				// This processor value also reads as 0.
				Assert.Equal(0, Configuration.Settings.CCVaultProviderID);
			}
			finally
			{
				// Restores a vault ID of 0 and an empty disabled list, since every test shares one
				// database.
				Globals.Environment.CoreDBUtils.SetRegValueEZInt(SubKey.cfgAR, "CCVaultID", 0);
				Configuration.SetOption("DisabledVaultProviders", "", false);
			}
		}
	}
}
