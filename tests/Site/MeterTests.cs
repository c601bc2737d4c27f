/*
 * Exercises the portal's meter reading pages against the database. MTMeters rows are inserted
 * directly, each with a chosen last reading and due date. The lists and the ValidateMeter JSON are
 * then fetched as a signed-in user, and readings are posted to SaveAllMeters or to the Meters
 * form. Results are read back from MTMeters, MTMeterReadings and related tables by SQL. Last packs
 * display, actual and date into one string so a single equality checks all three. Each test makes
 * its own equipment under a unique number.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Tests.Einfo;
using Xunit;

namespace Tests.Site
{
	/// <summary>Meter readings: the lists, the validation rules, the saves (several equipment in one post, the form post) and the agent's link.</summary>
	public class MeterTests
	{
		/// <summary>
		/// Today's date in the ISO form that both the query strings and Last's to_char output use,
		/// so posted and stored dates compare as plain strings.
		/// </summary>
		private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

		private static string Sql(string sSQL)
		{
			return EquipmentTests.Sql(sSQL);
		}

		/// <summary>A meter whose last reading (display = actual) was taken some days ago, next due in some days (negative: overdue).</summary>
		private static int Meter(int iEquipmentID, string sType, int iLast, int iDaysAgo = 10, int iDueInDays = 20, string sDigits = "NULL", string sMaxDaily = "NULL")
		{
			// Display and actual are both set to iLast. sDigits and sMaxDaily are pasted into the
			// SQL as text, which is why "NULL" is the default for no limit. Dates are relative to
			// the database's current_date: with the defaults, the last reading was 10 days ago and
			// the next is due in 20.
			return EquipmentTests.Id("INSERT INTO MTMeters (EquipmentID, MeterType, Description, Digits, MaxDailyVolume, LastReadingDate, LastDisplay, LastActual, NextReadingDate) VALUES ("
				+ iEquipmentID + ", '" + sType + "', '" + sType + " copies', " + sDigits + ", " + sMaxDaily + ", current_date - " + iDaysAgo + ", " + iLast + ", " + iLast
				+ ", current_date + " + iDueInDays + ") RETURNING MeterID");
		}

		private static int Equipment(int iCustomerID, string sNumber)
		{
			EquipmentTests.Item(out int iItemID);
			return EquipmentTests.Equipment(iCustomerID, sNumber, iItemID);
		}

		private static string Last(int iMeterID)
		{
			// The FM format drops the padding to_char would add, so 1250 reads as "1250". The
			// result has the form display/actual/date.
			return Sql("SELECT to_char(LastDisplay, 'FM999999999') || '/' || to_char(LastActual, 'FM999999999') || '/' || to_char(LastReadingDate, 'YYYY-MM-DD') FROM MTMeters WHERE MeterID = " + iMeterID);
		}

		[Fact]
		public void The_meter_lists_show_each_meter_with_its_last_reading_all_due_or_found()
		{
			SignedIn user = new SignedIn();
			string sNumber = Portal.Unique("EQ");
			int iEquipmentID = Equipment(user.CustomerID, sNumber);
			// iDueInDays -1 puts this meter's next reading date at yesterday. It is therefore
			// overdue and is the one Mode=1 lists. iLater, due in 20 days, shows only in the full
			// list and in the search.
			int iDue = Meter(iEquipmentID, "BW", 1500, iDueInDays: -1);
			int iLater = Meter(iEquipmentID, "COLOR", 700);

			string sAll = user.Browser.Get("/Service/Meters?Mode=0").Body;
			Assert.Contains(sNumber, sAll);
			// The overdue meter must be bound as reading 0 of equipment 0 in the form's field
			// names.
			Assert.Contains("class=\"MeterID\" id=\"Equipments_0__MeterReadings_0__MeterID\" name=\"Equipments[0].MeterReadings[0].MeterID\" type=\"hidden\" value=\"" + iDue + "\"", sAll);
			Assert.Contains("value=\"" + iLater + "\"", sAll);
			Assert.Contains("<td>1,500</td>", sAll);
			Assert.Contains("<td>" + SiteHost.Text("ResStrings", "OVERDUE") + "</td>", sAll);
			Assert.Contains("Read the counter under the tray", sAll);

			string sDue = user.Browser.Get("/Service/Meters?Mode=1").Body;
			Assert.Contains("value=\"" + iDue + "\"", sDue);
			Assert.DoesNotContain("value=\"" + iLater + "\"", sDue);

			// Mode=2 searches by Text, here SN- followed by the equipment number. A text that
			// matches nothing shows the no-equipment message.
			Assert.Contains("value=\"" + iLater + "\"", user.Browser.Get("/Service/Meters?Mode=2&Text=SN-" + sNumber).Body);
			Assert.Contains(SiteHost.Text("ResStrings", "NO_EQUIPMENT_REQUIRING_METER_READINGS"), user.Browser.Get("/Service/Meters?Mode=2&Text=nothing-like-it").Body);
		}

		private static string Validate(SignedIn user, int iMeterID, int iDisplay, string sDate = null, bool bMissing = false)
		{
			// The JSON answer is checked by substring. With no date given, the reading is dated
			// today.
			return user.Browser.Get("/Service/ValidateMeter?MeterID=" + iMeterID + "&DisplayReading=" + iDisplay + "&ReadingDate=" + (sDate ?? Today) + "&IsMissing=" + bMissing).Body;
		}

		[Fact]
		public void Validation_takes_a_rollover_reports_a_lower_reading_a_too_high_one_too_many_digits_a_future_date_and_a_missing_one()
		{
			SignedIn user = new SignedIn();
			int iEquipmentID = Equipment(user.CustomerID, Portal.Unique("EQ"));
			int iSixDigits = Meter(iEquipmentID, "BW", 999900, sDigits: "6");
			int iLimited = Meter(iEquipmentID, "COLOR", 1000, sMaxDaily: "100");

			// Worked cases on the six-digit meter last read at 999900. 999950 is higher, so actual
			// = display and the status is 0. 150 is taken as a rollover: 1000000 + 150 = 1000150,
			// status 0. 500000 is reported as lower than the previous read, status 1 and IsValid
			// false. 1000000 has seven digits and gets status 2.
			string sNext = Validate(user, iSixDigits, 999950);
			Assert.Contains("\"ActualReading\":999950,", sNext);
			Assert.Contains("\"ValidationStatus\":0,", sNext);

			string sRollover = Validate(user, iSixDigits, 150);
			Assert.Contains("\"ActualReading\":1000150,", sRollover);
			Assert.Contains("\"IsRollover\":true", sRollover);
			Assert.Contains("\"ValidationStatus\":0,", sRollover);

			string sLower = Validate(user, iSixDigits, 500000);
			Assert.Contains("\"IsValid\":false", sLower);
			Assert.Contains("\"ValidationStatus\":1,", sLower);
			Assert.Contains(SiteHost.Text("ResErrors", "THIS_METER_READING_LESS_THAN_PREVIOUS_READ"), sLower);

			string sDigits = Validate(user, iSixDigits, 1000000);
			Assert.Contains("\"ValidationStatus\":2,", sDigits);
			Assert.Contains(SiteHost.Text("ResErrors", "THE_EQUIPMENT_METER_DOES_NOT_ALLOW_THIS_MANY_DIGITS"), sDigits);

			Assert.Contains(SiteHost.Text("ResErrors", "THE_METER_READING_DATE_PROVIDED_IS_IN_THE_FUTURE"), Validate(user, iSixDigits, 999950, DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")));

			// The colour meter allows 100 a day and was read 10 days ago at 1000. 2000 (1000 more,
			// 100 a day) passes. 2001 gets the unreasonably-high text with status 1, yet stays
			// IsValid true.
			Assert.Contains("\"ValidationStatus\":0,", Validate(user, iLimited, 2000));
			string sHigh = Validate(user, iLimited, 2001);
			Assert.Contains("\"ValidationStatus\":1,", sHigh);
			Assert.Contains("\"IsValid\":true", sHigh);
			Assert.Contains(SiteHost.Text("ResErrors", "THIS_METER_READING_IS_UNREASONABLY_HIGH"), sHigh);

			Assert.Contains(SiteHost.Text("ResErrors", "THIS_METER_READING_IS_A_REQUIRED_MEMBER_OF_A_METER_GROUP"), Validate(user, iLimited, 0, bMissing: true));
		}

		[Fact]
		public void Save_all_meters_posts_the_readings_of_several_equipment_and_a_lower_reading_does_not_become_the_last()
		{
			SignedIn user = new SignedIn();
			int iFirst = Equipment(user.CustomerID, Portal.Unique("EQ1")), iSecond = Equipment(user.CustomerID, Portal.Unique("EQ2"));
			int iFirstBW = Meter(iFirst, "BW", 1000), iFirstColor = Meter(iFirst, "COLOR", 300), iSecondBW = Meter(iSecond, "BW", 5000);
			// A virtual TOTAL meter with no last reading. The save writes it a reading of 1250 +
			// 340 = 1590, the sum of the first equipment's other meters.
			int iTotal = EquipmentTests.Id("INSERT INTO MTMeters (EquipmentID, MeterType, IsVirtual) VALUES (" + iFirst + ", 'TOTAL', 1) RETURNING MeterID");

			Response saved = user.Browser.Post("/Service/SaveAllMeters",
				"allMeters[0].EquipmentID", iFirst.ToString(), "allMeters[0].ReadingDate", Today,
				"allMeters[0].MeterReads[0].MeterID", iFirstBW.ToString(), "allMeters[0].MeterReads[0].DisplayReading", "1250", "allMeters[0].MeterReads[0].IsMissing", "false",
				"allMeters[0].MeterReads[1].MeterID", iFirstColor.ToString(), "allMeters[0].MeterReads[1].DisplayReading", "340", "allMeters[0].MeterReads[1].IsMissing", "false",
				"allMeters[1].EquipmentID", iSecond.ToString(), "allMeters[1].ReadingDate", Today,
				"allMeters[1].MeterReads[0].MeterID", iSecondBW.ToString(), "allMeters[1].MeterReads[0].DisplayReading", "4000", "allMeters[1].MeterReads[0].IsMissing", "false");
			Assert.Equal(200, saved.Status);
			// Splitting on the success marker and subtracting one counts how often it appears:
			// once per posted equipment, so 2 here.
			Assert.Equal(2, saved.Body.Split(new[] { "\"IsSuccess\":true" }, StringSplitOptions.None).Length - 1);
			Assert.Equal("1250/1250/" + Today, Last(iFirstBW));
			Assert.Equal("340/340/" + Today, Last(iFirstColor));
			Assert.Equal("1590", Sql("SELECT to_char(Actual, 'FM999999999') FROM MTMeterReadings WHERE MeterID = " + iTotal));
			// 4000 is below the second meter's last reading of 5000, so its last reading and date
			// stay as inserted. The reading is still stored, in a group with IsValid 0, with
			// display 4000 and no actual.
			Assert.Equal("5000/5000/" + DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"), Last(iSecondBW));
			Assert.Equal("0|4000|", Sql("SELECT g.IsValid || '|' || to_char(r.Display, 'FM999999999') || '|' || COALESCE(r.Actual::text, '') FROM MTMeterReadings r JOIN MTMeterReadingGroups g ON g.MeterReadingGroupID = r.MeterReadingGroupID WHERE r.MeterID = " + iSecondBW));
			Assert.Equal("2", Sql("SELECT count(*) FROM SCEquipmentHistory WHERE EquipmentID IN (" + iFirst + ", " + iSecond + ")"));

			// readings posted for equipment not on file: its reading group can't be saved, so neither are the readings
			Response lost = user.Browser.Post("/Service/SaveAllMeters", "allMeters[0].EquipmentID", "0", "allMeters[0].ReadingDate", Today,
				"allMeters[0].MeterReads[0].MeterID", iSecondBW.ToString(), "allMeters[0].MeterReads[0].DisplayReading", "5100", "allMeters[0].MeterReads[0].IsMissing", "false");
			Assert.Contains("\"IsSuccess\":false", lost.Body);
			Assert.Contains("Call to MT_MeterReadingGroups_Insert failed", lost.Body);
			// Only the earlier 4000 reading is on file for this meter; the 5100 one was not
			// stored.
			Assert.Equal("1", Sql("SELECT count(*) FROM MTMeterReadings WHERE MeterID = " + iSecondBW));
		}

		/// <summary>The fields of a reading that the meters page fills from its check (ValidateMeter's answer).</summary>
		private static string[] Checked(string sPrefix, string sAnswer)
		{
			// For each field, the regex takes the raw JSON value up to the next comma or brace.
			// The pairs come out flat, as name then value, ready to append to a post's field list.
			// A field missing from the answer gives an empty value.
			return new[] { "ValidationStatus", "SeverityType", "IsRollover", "ActualReading" }
				.SelectMany(f => new[] { sPrefix + f, Regex.Match(sAnswer, "\"" + f + "\":([^,}]*)").Groups[1].Value }).ToArray();
		}

		[Fact]
		public void The_meters_Submit_posts_what_the_checks_returned_an_empty_box_as_missing_and_an_entered_reading_with_its_actual_reading()
		{
			SignedIn user = new SignedIn();
			int iEquipmentID = Equipment(user.CustomerID, Portal.Unique("EQ"));
			int iEmpty = Meter(iEquipmentID, "BW", 1000), iRolled = Meter(iEquipmentID, "COLOR", 999900, sDigits: "6");
			// The form submits through submitAll, the script whose post this test builds by hand.
			Assert.Contains("onsubmit=\"return submitAll(this)\"", user.Browser.Get("/Service/Meters?Mode=0").Body);

			// The empty box is posted with IsMissing true and no display. The other reading
			// carries 150. Each reading also carries the fields its own ValidateMeter answer
			// returned.
			Response posted = user.Browser.Post("/Service/Meters", new[] { "Equipments[0].EquipmentID", iEquipmentID.ToString(),
				"Equipments[0].MeterReadings[0].MeterID", iEmpty.ToString(), "Equipments[0].MeterReadings[0].DisplayReading", "",
				"Equipments[0].MeterReadings[0].ReadingDate", Today, "Equipments[0].MeterReadings[0].IsMissing", "true",
				"Equipments[0].MeterReadings[1].MeterID", iRolled.ToString(), "Equipments[0].MeterReadings[1].DisplayReading", "150",
				"Equipments[0].MeterReadings[1].ReadingDate", Today }
				.Concat(Checked("Equipments[0].MeterReadings[0].", Validate(user, iEmpty, 0, bMissing: true)))
				.Concat(Checked("Equipments[0].MeterReadings[1].", Validate(user, iRolled, 150))).ToArray());
			// The form post redirects. The missing reading leaves its meter's last reading
			// untouched, while the rollover becomes the last reading with display 150 and actual
			// 1000150.
			Assert.Equal(302, posted.Status);
			Assert.Equal("1000/1000/" + DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd"), Last(iEmpty));
			Assert.Equal("150/1000150/" + Today, Last(iRolled));
		}

		[Fact]
		public void The_agent_link_shows_the_requested_meters_saves_them_and_refuses_a_wrong_or_expired_code()
		{
			SignedIn user = new SignedIn();
			string sNumber = Portal.Unique("EQ");
			int iEquipmentID = Equipment(user.CustomerID, sNumber);
			int iMeterID = Meter(iEquipmentID, "BW", 1000);
			int iNotRequested = Equipment(user.CustomerID, Portal.Unique("EQN"));
			string sCode = Portal.Unique("AC"), sExpired = Portal.Unique("AX");
			// An access code valid for 7 more days, linked to only the first equipment. A second
			// code for the same customer expired a day ago.
			int iRequestID = EquipmentTests.Id("INSERT INTO MTMeterReadingRequestContacts (CustomerID, AccessCode, ExpireDate) VALUES (" + user.CustomerID + ", '" + sCode + "', now() + interval '7 days') RETURNING MeterReadingRequestContactID");
			Sql("INSERT INTO MTMeterReadingRequestEquipments VALUES (" + iRequestID + ", " + iEquipmentID + ")");
			Sql("INSERT INTO MTMeterReadingRequestContacts (CustomerID, AccessCode, ExpireDate) VALUES (" + user.CustomerID + ", '" + sExpired + "', now() - interval '1 day')");

			// A fresh Browser with no login. The code alone opens the page, which lists only the
			// requested equipment and names the thank-you page for after the save.
			Browser agent = new Browser();
			Response page = agent.Get("/Service/AgentMeters?ac=" + sCode);
			Assert.Equal(200, page.Status);
			Assert.Contains(sNumber, page.Body);
			Assert.Contains("value=\"" + iMeterID + "\"", page.Body);
			Assert.DoesNotContain("/Service/EquipmentView/" + iNotRequested, page.Body);
			Assert.Contains("/Gateway/ThankYou/METER_READINGS_SAVED", page.Body);

			// The same unsigned-in browser can post the readings to SaveAllMeters.
			Response saved = agent.Post("/Service/SaveAllMeters", "allMeters[0].EquipmentID", iEquipmentID.ToString(), "allMeters[0].ReadingDate", Today,
				"allMeters[0].MeterReads[0].MeterID", iMeterID.ToString(), "allMeters[0].MeterReads[0].DisplayReading", "1234", "allMeters[0].MeterReads[0].IsMissing", "false");
			Assert.Contains("\"IsSuccess\":true", saved.Body);
			Assert.Equal("1234/1234/" + Today, Last(iMeterID));

			Assert.Contains(SiteHost.Text("ResErrors", "ACCESS_TOKEN_IS_INVALID"), new Browser().Get("/Service/AgentMeters?ac=no-such-code").Body);
			Assert.Contains(SiteHost.Text("ResErrors", "ACCESS_TOKEN_IS_EXPIRED"), new Browser().Get("/Service/AgentMeters?ac=" + sExpired).Body);
		}
	}
}
