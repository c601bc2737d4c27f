/*
 * Builds a customer-facing list of equipment, serviceable items or meters from stored-procedure
 * results, and sets a title and search text on the same object for display. Each Load method reads
 * the QR-printing option, checks access, runs one or two queries, maps each result row onto an
 * Equipment (and, for meters, MeterReading children) and appends it to Equipments. The meter
 * loaders fold consecutive rows that share an EquipmentID into one Equipment holding several
 * readings. The agent meter path has no prior login: GetAutoMeterQuery validates an access code,
 * opens a session for it and only then returns the meter query to run.
 */
using einfo;
using System;
using System.Collections.Generic;
using System.Linq;
using static Globals.Environment;

namespace DaltaVik.CustomerUI.Models
{
	/// <summary>
	/// One instance is filled by a single Load call; the loaders append to Equipments without
	/// clearing it, so calling a second loader on the same instance adds to the rows already there.
	/// </summary>
	public class EquipmentList
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public EquipmentList()
		{
			// Strings start empty rather than null so a view can show them before any Load runs;
			// CalcLocationID is left at its default of 0.
			this.ListTitle = "";
			this.SearchText = "";
			this.ListMode = 0;
			this.EnableQRCodes = false;
			this.Equipments = new List<Equipment>();
			this.LimitOfPreviousDays = 0;
			this.ErrorMsg = "";
		}
		/// <summary>
		/// Set from resource strings by the switch in each loader, or only at the very end of
		/// LoadForAgentMeters.
		/// </summary>
		public string ListTitle { get; set; }
		/// <summary>
		/// Keeps the caller's raw text, without the percent wrapping added for the queries.
		/// </summary>
		public string SearchText { get; set; }
		public int ListMode { get; set; }
		public bool EnableQRCodes { get; set; }
		/// <summary>
		/// Holds both equipment rows and serviceable item rows; ElementIsEquipment tells them apart
		/// and SelectionID keeps their keys apart.
		/// </summary>
		public List<Equipment> Equipments { get; set; }
		/// <summary>
		/// Filled from configuration by SetLimitDays on each loader's path past its access check;
		/// the loaders here only store it.
		/// </summary>
		public int LimitOfPreviousDays { get; set; }
		/// <summary>
		/// Empty unless LoadForAgentMeters fails on the access code, in which case it carries the
		/// resource message for the caller to show.
		/// </summary>
		public string ErrorMsg { get; set; }
		public int CalcLocationID { get; set; }

		/// <summary>
		/// Reads the configured limit of previous days for meter readings.
		/// </summary>
		private void SetLimitDays()
		{
			// Int32.Parse throws a FormatException if the configured text is not a whole number,
			// so a bad option value stops the load before any query runs.
			LimitOfPreviousDays = Int32.Parse(Globals.Configuration.GetOption("LimitPreviousDaysForMeterReadings").Trim());
		}


		/// <summary>
		/// Gets a list of equipment from the database, filtered by the passed
		/// status filter mode (“ON”, “OFF”, ""), search text and if items are to be included.
		/// </summary>
		/// <param name="listMode">
		/// Values are: 0 = Equipment on record, 1 = Equipment on contract, 2 = Equipment off contract, 4 = Equipment mix by model
		/// </param>
		public void Load(int listMode = 0, string searchText = "", bool includeItems = true, Globals.Environment.Constants.enmRightsFeatures securityRight = Globals.Environment.Constants.enmRightsFeatures.EquipmentView)
		{
		    // Read before the access check, so the flag is set even when the method returns early
		    // with an empty list.
		    EnableQRCodes = Globals.Configuration.GetOptionBool("AllowQRCodePrinting");
			// Read and set settings.
			const string FILTER_ON_RECORD_ONLY = "NONE", FILTER_ON_CONTRACT = "ON", FILTER_OFF_CONTRACT = "OFF";
			// NONE, ON and OFF are the status filter values sent to the stored procedures; an
			// empty filter is also used and is changed to ON before the item query.
			string sFilter = FILTER_ON_RECORD_ONLY;
			// The title and filter are chosen here; the MixItems and default branches both leave
			// an empty filter, which matters later for the item query.
			switch (listMode)
			{
				case EquipmentListMode.All:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.EQUIPMENT_ON_RECORD;
					SearchText = searchText;
					sFilter = FILTER_ON_RECORD_ONLY;
					break;

				case EquipmentListMode.OnContract:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.EQUIPMENT_ON_CONTRACT;
					SearchText = searchText;
					sFilter = FILTER_ON_CONTRACT;
					break;

				case EquipmentListMode.OffContract:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.EQUIPMENT_OFF_CONTRACT;
					SearchText = searchText;
					sFilter = FILTER_OFF_CONTRACT;
					break;
				case EquipmentListMode.MixItems:
					{
						ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.EQUIPMENT_ITEM_MIX_BY_MODEL;
						SearchText = searchText;
						sFilter = "";
					}
					break;
				default:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.EQUIPMENT_ITEM;
					SearchText = searchText;
					sFilter = "";
					break;
			}
			
			
			// Hide Location Notes if configured
			bool bHideLocRemarks = Globals.Configuration.GetOptionBool("EQ_HideLocationRemarks");

			// Security check.
			int nCustomerID;
			int nMasterCustomerID, nFeatures;
			// On a failed check the method returns with the title and search text already set but
			// no rows, so the caller sees an empty list under the chosen heading. The out values
			// give the customer ID used by both queries below.
			if (!Domain.DGUtils.SimpleAccessCheck(securityRight, out nCustomerID, out nMasterCustomerID, out nFeatures))
				return;

			// More set up.
		    SetLimitDays();
		    // Set again here because the security check sits between the switch and this point and
		    // all switch branches store the same value.
		    SearchText = searchText;

			DG.DB.SQLString sqlQuery = new DG.DB.SQLString();
			// Wraps the text in percent signs for the procedures, e.g. "pump" becomes "%pump%"; an
			// empty search becomes "%%".
			searchText = string.Format("%{0}%", searchText);

			// Setup the query, read Equipment..
			if (listMode != EquipmentListMode.MixItems)
			{
				// The last argument is sent as a literal NULL rather than a bound parameter.
				sqlQuery.Append("EXEC Web_CustomerEquipmentDetail [@CustomerID], [@IsMasterMode], [@StatusFilterMode], [@SearchText], NULL");
				sqlQuery.addInt("@CustomerID", nCustomerID);
				sqlQuery.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
				sqlQuery.addString("@StatusFilterMode", sFilter);
				sqlQuery.addString("@SearchText", searchText);
			}
			else
			{
				// The mix query takes the unwrapped search text, cut to at most 255 characters, as
				// an item value instead of a pattern.
				sqlQuery.Append("EXEC einfo_AssetMngmt_GetEquipmentMixItems [@CustomerID], [@IsMasterMode], [@Item]");
				sqlQuery.addInt("@CustomerID", nCustomerID);
				sqlQuery.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
				sqlQuery.addString("@Item", Globals.Environment.TrimStringToLength(this.SearchText, 255));
			}

			DG.DB.Results results;
			// When the query fails nothing is added and the method goes on to the item query with
			// whatever Equipments already held.
			if (DG.DB.Connection.ExecuteSQLStringWithRs(sqlQuery, out results))
			{
				while (results.HasMoreRecords())
				{
					Equipment eqp = new Equipment();

					// Equipment specific
					eqp.EquipmentID = results.NZFieldValueID("EquipmentID");
					// Equipment rows use their own ID as the selection key and their equipment
					// number as the sort key.
					eqp.SelectionID = eqp.EquipmentID;
					eqp.EquipmentNumber = results.NZFieldValueString("EquipmentNumber");
					eqp.DisplayString = eqp.EquipmentNumber;
					eqp.SerialNumber = results.NZFieldValueString("SerialNumber");

					// Location Specific
					eqp.Address = results.NZFieldValueString("Address");
					eqp.City = results.NZFieldValueString("City");
					eqp.State = results.NZFieldValueString("State");
					eqp.Zip = results.NZFieldValueString("Zip");
					
					// Configuration Option check.
					if (!bHideLocRemarks)
					{
						// The location name shown comes from the LocationRemarks column unless the
						// EQ_HideLocationRemarks option is on, in which case it is blanked for
						// every row.
						eqp.LocationName = results.NZFieldValueString("LocationRemarks");
					}
					else
					{
						eqp.LocationName = string.Empty;  
					}
					
					eqp.Contact = results.NZFieldValueString("Contact");
					eqp.ContactPhone = results.NZFieldValueString("ContactPhone");
					
					// Item specific
					eqp.ItemNumber = results.NZFieldValueString("Item");
					eqp.Description = results.NZFieldValueString("Description");

					// Customer Specific
					eqp.CustomerNumber = results.NZFieldValueString("CustomerNumber");
					eqp.CustomerName = results.NZFieldValueString("CustomerName");

					// Misc
					eqp.ElementIsEquipment = true;

					// Fax, decision maker, email and CalcLocationID columns are read only outside
					// MixItems mode; mix rows keep the Equipment defaults for these.
					if (listMode != EquipmentListMode.MixItems)
					{
                        eqp.ContactFax = results.NZFieldValueString("ContactFax");
                        eqp.DecisionMaker = results.NZFieldValueString("DecisionMaker");
                        eqp.DecisionMakerPhone = results.NZFieldValueString("DecisionMakerPhone");
                        eqp.DecisionMakerFax = results.NZFieldValueString("DecisionMakerFax");
                        eqp.Email = results.NZFieldValueString("Email");
                        eqp.ContactEmail = results.NZFieldValueString("ContactEmail");
                        eqp.DecisionEmail = results.NZFieldValueString("DecisionEmail");
                        eqp.CalcLocationID = results.NZFieldValueID("CalcLocationID");
                    }

                    Equipments.Add(eqp);
					results.MoveNext();
				}
			}
			results.Dispose();

			// Include items if the list mode is not for off contract equipment.
			sqlQuery.Reset();

            // The item query is skipped when the caller turns items off or the list is
            // off-contract only; NONE and ON filters pass through, and an empty filter is turned
            // into ON first.
            if (includeItems && !sFilter.Equals(FILTER_OFF_CONTRACT))
			{
				// Empty comes from the MixItems or default mode; for example mode MixItems with
				// includeItems true runs the item query with filter ON.
				if (sFilter.Equals(""))
				{
					sFilter = FILTER_ON_CONTRACT;
				}

				// ItemID 0 is passed for the item argument.
				sqlQuery.Append("EXEC Web_CustomerServiceableItemDetail [@CustomerID], [@IsMasterMode], [@StatusFilterMode], [@SearchText], [@ItemID]");
				sqlQuery.addInt("@CustomerID", nCustomerID);
				sqlQuery.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
				sqlQuery.addString("@StatusFilterMode", sFilter);
				sqlQuery.addString("@SearchText", searchText);
				sqlQuery.addInt("@ItemID", 0);

				if (DG.DB.Connection.ExecuteSQLStringWithRs(sqlQuery, out results))
				{
					while (results.HasMoreRecords())
					{
						Equipment eqp = new Equipment();

						eqp.ItemID = results.NZFieldValueInt("ItemID");
						// Items are keyed by the negated item ID, e.g. item 17 gets SelectionID
						// -17, so one selection value can tell an item from a piece of equipment
						// with a positive ID.
						eqp.SelectionID = -eqp.ItemID;

						// Items have no equipment number, so a fixed placeholder is shown and the
						// item number becomes the sort key.
						eqp.EquipmentNumber = "---";
						eqp.SerialNumber = results.NZFieldValueString("SerialNumber");
						eqp.ItemNumber = results.NZFieldValueString("Item");
						eqp.DisplayString = eqp.ItemNumber;
						eqp.Description = results.NZFieldValueString("Description");
						eqp.Address = results.NZFieldValueString("Address");
						eqp.City = results.NZFieldValueString("City");
						eqp.State = results.NZFieldValueString("State");
						eqp.Zip = results.NZFieldValueString("Zip");
						eqp.CustomerNumber = results.NZFieldValueString("CustomerNumber");
						eqp.CustomerName = results.NZFieldValueString("CustomerName");
						eqp.ItemIsSerialized = results.NZFieldValueBool("Serialized");
						eqp.ElementIsEquipment = false;

						this.Equipments.Add(eqp);
						results.MoveNext();
					}
				}
				results.Dispose();
			}

			// Sorts the merged list by DisplayString, equipment number for equipment and item
			// number for items; LINQ orderby is stable, so equal keys keep equipment ahead of
			// items as they were added.
			IEnumerable<Equipment> result = from o in Equipments
											orderby o.DisplayString ascending
											select o;

			// Replaces the list with a new sorted List instance, so a reference to the old list
			// taken before this point is not sorted.
			Equipments = result.ToList();
		}

		/// <summary>
		/// Gets a list of meters from the database, filtered by the passed search text.
		/// </summary>
		/// <param name="listMode">
		/// Values are: 0 = Meters, 1 = Meters Due (Today or earlier)
		/// </param>
		public void LoadForMeters(int listMode = 0, string searchText = "")
		{
		    // Read before the access check, as in Load.
		    EnableQRCodes = Globals.Configuration.GetOptionBool("AllowQRCodePrinting");
			// Read and set settings.
			const int EQUIP_ON_RECORD = 3, EQUIP_ON_CONTRACT = 2;
			// nListMode is the meter search type sent to Web_GetMeterInfo; only the Due mode sends
			// 2, every other mode sends 3.
			int nListMode = EQUIP_ON_RECORD;
			// The SearchText values set in this switch are overwritten after the access check, so
			// once the check passes every mode ends with SearchText equal to the passed text.
			switch (listMode)
			{
				case EquipmentMeterListMode.All:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.METERS;
					SearchText = string.Empty;
					nListMode = EQUIP_ON_RECORD;
					break;

				case EquipmentMeterListMode.Due:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.METERS_DUE;
					SearchText = string.Empty;
					nListMode = EQUIP_ON_CONTRACT;
					break;

				case EquipmentMeterListMode.Search:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.METERS;
					SearchText = searchText;
					nListMode = EQUIP_ON_RECORD;
					break;
				case EquipmentMeterListMode.Auto:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.METERS;
					SearchText = searchText;
					nListMode = EQUIP_ON_RECORD;
					break;
				default:
					ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.METERS;
					SearchText = string.Empty;
					nListMode = EQUIP_ON_RECORD;
					break;
			}

			// Security check.
			if (!Domain.DGUtils.SimpleAccessCheck(Globals.Environment.Constants.enmRightsFeatures.Meters))
				return;

            // More set up.
		    SetLimitDays();
		    // Passes the same text to the query for every mode, including All and Due.
		    SearchText = searchText;

		    // Wrapped in percent signs as in Load, e.g. "A1" becomes "%A1%".
		    searchText = string.Format("%{0}%", searchText);

			DG.DB.SQLString sqlQuery = new DG.DB.SQLString();
			sqlQuery.Append("EXEC Web_GetMeterInfo [@CustomerID], [@IsMasterMode], [@MeterSearchType], [@SearchText]");
			// The customer comes from the session here, not from an access check out value as in
			// Load.
			sqlQuery.addInt("@CustomerID", Globals.Environment.Session.CustomerID);
			sqlQuery.addBool("@IsMasterMode", Globals.Environment.Session.IsMasterMode);
			sqlQuery.addInt("@MeterSearchType", nListMode);
			sqlQuery.addString("@SearchText", searchText);

			// Get results.
			DG.DB.Results results;
			if (DG.DB.Connection.ExecuteSQLStringWithRs(sqlQuery, out results))
			{
				// nLastEquipment tracks the EquipmentID of the group being built; rows for one
				// piece of equipment must arrive next to each other, or a later run of its rows
				// creates a second Equipment entry.
				int nLastEquipment = 0;
				bool bIsEstimate;
				Equipment eqp = null;

				while (results.HasMoreRecords())
				{
					// Do these fields every time a new piece eqp is found.
					if (nLastEquipment != results.NZFieldValueID("EquipmentID"))
					{
						// A new Equipment is started only on the first row of each EquipmentID;
						// the following rows of that ID only add meter readings to it.
						eqp = new Equipment();
						eqp.EquipmentID = results.NZFieldValueID("EquipmentID");
						eqp.EquipmentNumber = results.NZFieldValueString("EquipmentNumber");
						eqp.SerialNumber = results.NZFieldValueString("SerialNumber");
						eqp.Address = results.NZFieldValueString("Address");
						eqp.City = results.NZFieldValueString("City");
						eqp.State = results.NZFieldValueString("State");
						eqp.Zip = results.NZFieldValueString("Zip");
						eqp.Contact = results.NZFieldValueString("Contact");
						eqp.ContactPhone = results.NZFieldValueString("ContactPhone");
						eqp.ItemNumber = results.NZFieldValueString("Item");
						eqp.Description = results.NZFieldValueString("Description");

						// Non standard fields.
						bool bCustNumFound = false;
						bool bCustNameFound = false;
						// Scans the column names case-insensitively, so customer number and name
						// are read only when the result set has those columns and are left unset
						// otherwise.
						for (int i = 0; i < results.ColumnCount(); i++)
						{
							// Special Case: CustomerNumber.
							if (results.FieldName(i).ToLower().Equals("customernumber"))
							{
								bCustNumFound = true;
							}

							// Speccial CAse: CustomerName;
							if (results.FieldName(i).ToLower().Equals("customername"))
							{
								bCustNameFound = true;
							}

							// End loop if both are found.
							if (bCustNumFound && bCustNameFound)
								break;
						}

						// Extended fields
						if (bCustNumFound)
							eqp.CustomerNumber = results.NZFieldValueString("CustomerNumber");
						if (bCustNameFound)
							eqp.CustomerName = results.NZFieldValueString("CustomerName");

						eqp.Make = results.NZFieldValueString("Make");
						eqp.Model = results.NZFieldValueString("Model");

						eqp.LocationNotes = results.NZFieldValueString("LocationNotes");
						eqp.ModelMeterInstructions = results.NZFieldValueString("ModelMeterInstructions");
					}

					// Meter field.
					MeterReading meter = new MeterReading();
					meter.MeterID = results.NZFieldValueID("MeterID");
					// Links the reading to the Equipment currently being built, which is the one
					// matching this row's EquipmentID.
					meter.EquipmentID = eqp.EquipmentID;
					meter.MeterDescription = results.NZFieldValueString("MeterDescription");
					meter.MeterType = results.NZFieldValueString("MeterType");

					// Last Meter fields.
					DateTime dLastMeterDate;
					// The TryParse result is ignored; an empty or unparsable date leaves
					// dLastMeterDate at DateTime.MinValue, and that is stored as the reading date.
					DateTime.TryParse(results.NZFieldValueString("LastMeterDate"), out dLastMeterDate);
					{
						meter.ReadingDate = dLastMeterDate;
					}
					meter.ActualReading = results.NZFieldValueInt("LastMeterActual");
					meter.DisplayReading = results.NZFieldValueInt("LastMeterDisplay");
					bIsEstimate = results.NZFieldValueBool("IsEstimate");
					// An estimated last reading is marked with "~" for display and a real one with
					// an empty string.
					meter.EstimateChar = bIsEstimate ? "~" : "";
					meter.IsRequired = results.NZFieldValueBool("IsRequired");
					// Due and past-due flags are only kept for required meters; a non-required
					// meter reads as neither even if the row says it is due.
					meter.IsDue = results.NZFieldValueBool("MeterIsDue") &&
					              meter.IsRequired;
					meter.IsPastDue = results.NZFieldValueBool("MeterIsOverDue") &&
					                  meter.IsRequired;
					// The reading is added before the Equipment is put in the list, so the list
					// entry already holds its first meter when added.
					eqp.MeterReadings.Add(meter);

					// Adds the Equipment once, on its first row: after this nLastEquipment
					// matches, so later rows for the same ID skip the add. Example: rows for IDs
					// 5, 5, 8 give two entries, 5 with two readings and 8 with one.
					if (!object.Equals(null, eqp) && eqp.EquipmentID != nLastEquipment)
					{
						nLastEquipment = eqp.EquipmentID;
						Equipments.Add(eqp);
					}

					results.MoveNext();
				}
			}
			results.Dispose();
		}


		/// <summary>
		/// Gets a list of unauthenticated equipment assets from the database based 
		/// upon the passed auto-meter query.
		/// </summary>
		public void LoadForAgentMeters(string accessCode = "")
		{
		    // Set before the access-code check, so it is filled even when the code is rejected.
		    EnableQRCodes = Globals.Configuration.GetOptionBool("AllowQRCodePrinting");
            // Read and set settings.
			DG.DB.SQLString sqlQuery = null;

			// Check first for blank.
			if (string.IsNullOrEmpty(accessCode) || accessCode.Trim() == "")
			{
                // Authentication error.
                System.Diagnostics.Trace.WriteLine("Blank search text/access code.");
                // A null, empty or whitespace-only code is rejected here with the invalid-token
                // message, before any database call.
                this.ErrorMsg = DaltaVik.CustomerUI.Resources.ResErrors.ACCESS_TOKEN_IS_INVALID;
				return;
			}

            // Reuse the meter dashboard sql code.
            string sError = "";
            // On success this call has already opened a login session for the code's customer; on
            // failure it returns null and an error message.
            sqlQuery = GetAutoMeterQuery(accessCode, out sError);
            // Returns with ErrorMsg set and ListTitle unchanged.
            if (sqlQuery == null)
            {
                this.ErrorMsg = sError;
                return;
            }

            // Normal set-up (per requirements).
            SetLimitDays();

            if (sqlQuery != null)
			{
				DG.DB.Results results;
				if (DG.DB.Connection.ExecuteSQLStringWithRs(sqlQuery, out results))
				{
					int nLastEquipment = 0;
					bool bIsEstimate;
					Equipment eqp = null;

					while (results.HasMoreRecords())
					{
						// Same grouping as LoadForMeters: rows for one EquipmentID must be
						// adjacent so that they collect under a single Equipment.
						if (nLastEquipment != results.NZFieldValueID("EquipmentID"))
						{
							eqp = new Equipment();
							eqp.EquipmentID = results.NZFieldValueID("EquipmentID");
							eqp.EquipmentNumber = results.NZFieldValueString("EquipmentNumber");
							eqp.SerialNumber = results.NZFieldValueString("SerialNumber");
							eqp.Address = results.NZFieldValueString("Address");
							eqp.City = results.NZFieldValueString("City");
							eqp.State = results.NZFieldValueString("State");
							eqp.Zip = results.NZFieldValueString("Zip");
							eqp.Contact = results.NZFieldValueString("Contact");
							eqp.ContactPhone = results.NZFieldValueString("ContactPhone");
							eqp.ItemNumber = results.NZFieldValueString("Item");
							eqp.Description = results.NZFieldValueString("Description");

							// Non standard fields.
							bool bCustNumFound = false;
							bool bCustNameFound = false;
							// Customer columns are looked up by name because the result set may
							// not include them.
							for (int i = 0; i < results.ColumnCount(); i++)
							{
								// Look for CustNum.
								if (results.FieldName(i).ToLower().Equals("customernumber"))
								{
									bCustNumFound = true;
								}

								// Look for CustName.
								if (results.FieldName(i).ToLower().Equals("customername"))
								{
									bCustNameFound = true;
								}

								// End loop if both are found.
								if (bCustNumFound && bCustNameFound)
									break;
							}

							// Extended fields
							if (bCustNumFound)
								eqp.CustomerNumber = results.NZFieldValueString("CustomerNumber");
							if (bCustNameFound)
								eqp.CustomerName = results.NZFieldValueString("CustomerName");

							eqp.Make = results.NZFieldValueString("Make");
							eqp.Model = results.NZFieldValueString("Model");

							eqp.LocationNotes = results.NZFieldValueString("LocationNotes");
							eqp.ModelMeterInstructions = results.NZFieldValueString("ModelMeterInstructions");
						}

						// Meter info.
						MeterReading meter = new MeterReading();
						meter.MeterID = results.NZFieldValueID("MeterID");
						meter.EquipmentID = eqp.EquipmentID;
						meter.MeterDescription = results.NZFieldValueString("MeterDescription");
						meter.MeterType = results.NZFieldValueString("MeterType");

						// Last Meter info.
						DateTime dLastMeterDate;
						// As in LoadForMeters, an unparsable date is stored as DateTime.MinValue.
						DateTime.TryParse(results.NZFieldValueString("LastMeterDate"), out dLastMeterDate);
						{
							meter.ReadingDate = dLastMeterDate;
						}
						meter.ActualReading = results.NZFieldValueInt("LastMeterActual");
						meter.DisplayReading = results.NZFieldValueInt("LastMeterDisplay");
						bIsEstimate = results.NZFieldValueBool("IsEstimate");
						meter.EstimateChar = bIsEstimate ? "~" : "";
						meter.IsRequired = results.NZFieldValueBool("IsRequired");
						// Unlike LoadForMeters, due and past-due come straight from the row
						// without requiring the meter to be required.
						meter.IsDue = results.NZFieldValueBool("MeterIsDue");
						meter.IsPastDue = results.NZFieldValueBool("MeterIsOverDue");
						eqp.MeterReadings.Add(meter);

						// Check
						if (!object.Equals(null, eqp) && eqp.EquipmentID != nLastEquipment)
						{
							// Adds each Equipment once, on its first meter row.
							nLastEquipment = eqp.EquipmentID;
							Equipments.Add(eqp);
						}

						results.MoveNext();
					}
				}
				// ListTitle below is set only on this path; the early returns above leave it as it
				// was.
				results.Dispose();
			}

			// Final set up.
			ListTitle = DaltaVik.CustomerUI.Resources.ResStrings.METERS;
		}

        /// <summary>
        /// Obtains auto-meter data for agents based upon a provided access code, and returns a query to
        /// for that data. Provides a way to reuse query code.
        /// </summary>
        protected static DG.DB.SQLString GetAutoMeterQuery(string sSearchText, out string error)
        {
            // Read and set settings.
            DG.DB.SQLString sqlQuery = new DG.DB.SQLString();
            // Creates a new SQLString and uses the same instance for both queries, resetting it
            // after the first one.
            einfo.Utils utils = new einfo.Utils();

            DG.DB.Results results;
            int iCustID = 0;
            int iRequestID = 0;
            bool bIsValid = false;
            bool bIsExpired = false;
            // error is set up front so every return path leaves it assigned, empty on success.
            error = "";

            // With valid search text, perform query to get login info.
            sqlQuery.Append("EXEC WEB_MTMeterRequest_ReadAccessCode [@AccessCode]");
            // The raw access code is bound as a string parameter, not wrapped in percent signs.
            sqlQuery.addString("@AccessCode", sSearchText);
            // Only the current record of the lookup result is read; a failed query is treated the
            // same as an invalid code.
            if (DG.DB.Connection.ExecuteSQLStringWithRs(sqlQuery, out results))
            {
                // Get CustomerID from login lookup code.
                iCustID = results.NZFieldValueInt("CustomerID");

                // The request contact ID both creates the login session and selects the meters in
                // the second query.
                iRequestID = results.NZFieldValueInt("MeterReadingRequestContactID");
                // Valid is checked before expired, so a row flagged both valid and expired is
                // accepted.
                bIsValid = results.FieldValueBool("IsValid");
                bIsExpired = results.FieldValueBool("Expired");
                // Results are disposed and the query cleared before the branch so the same
                // SQLString can hold the meter request query.
                results.Dispose();
                sqlQuery.Reset();

                // Successful end.
                if (bIsValid)
                {
                    // Create login with other data.
                    einfo.Contact.CreateLoginSession(iRequestID, iCustID);
                    // Adds the Meters right bit to the session's Features value by OR with the
                    // current mask, e.g. a mask of 0 becomes just the Meters bit; a mask that
                    // already has it is unchanged.
                    einfo.DBSession.Set("Features", (Globals.Environment.Session.FeatureMask | (int)Globals.Environment.Constants.enmRightsFeatures.Meters).ToString()); // Add the meter maintenance right.

                    // Perform normal meter request query.
                    sqlQuery.Append("EXEC agnt_MTMeterRequestList [@RequestMethodID], [@MeterReadingRequestContactID], [@TaskID]");
                    // NULL is inserted as a prepared string so the procedure receives a SQL NULL
                    // for the method and task arguments.
                    sqlQuery.addPreparedString("@RequestMethodID", "NULL");
                    sqlQuery.addInt("@MeterReadingRequestContactID", iRequestID);
                    sqlQuery.addPreparedString("@TaskID", "NULL");
                }
                else if (bIsExpired)
                {
                    // Access code is expired.
                    System.Diagnostics.Trace.WriteLine("Access code is expired.");
                    // A null return tells the caller to stop; error carries the expired message.
                    sqlQuery = null;
                    error = DaltaVik.CustomerUI.Resources.ResErrors.ACCESS_TOKEN_IS_EXPIRED;
                }
                else
                {
                    // Access code is invalid.
                    System.Diagnostics.Trace.WriteLine("Access code is invalid.");
                    sqlQuery = null;
                    error = DaltaVik.CustomerUI.Resources.ResErrors.ACCESS_TOKEN_IS_INVALID;
                }
            }
            else
            {
                // Query didn't return results.
                System.Diagnostics.Trace.WriteLine("No results for access code query.");
                // Cleared before being dropped; the caller sees a null query and the invalid-token
                // message.
                sqlQuery.Reset();
                sqlQuery = null;
                error = DaltaVik.CustomerUI.Resources.ResErrors.ACCESS_TOKEN_IS_INVALID;
            }
            // Non-null only on the valid branch, where the login session has already been created.
            return sqlQuery;

        }

        /// <summary>
        /// Sets up a QR code equipment list with the configured printer adjustment units.
        /// </summary>
        public void LoadForQRCodes(EquipmentList eList)
        {
		    // Read first, as in the other loaders.
		    EnableQRCodes = Globals.Configuration.GetOptionBool("AllowQRCodePrinting");
            // The unit of measure is read from configuration into a new QRCodeEquipmentList.
            QRCodeEquipmentList qrList = new QRCodeEquipmentList();
            qrList.UnitOfMeasure = Globals.Configuration.GetOption("PrinterAdjustmentUnits");
            // Falls back to "in" when the option comes back null or empty; any other value is kept
            // as configured.
            qrList.UnitOfMeasure = string.IsNullOrEmpty(qrList.UnitOfMeasure) ? "in" : qrList.UnitOfMeasure;

        }


	}
}
