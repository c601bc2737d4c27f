/*
 * Carries meter readings entered for equipment and checks each one against the database.
 * AllMetersToSave groups the readings for one piece of equipment under a single date string.
 * Validate sends a reading to a stored procedure and copies its output parameters into the
 * properties. It then turns the severity code into a localized message and a status, where 0 is
 * OK, 1 a warning and 2 an error. Status and the string properties are computed on each read.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using DG.DB;
using System.ComponentModel.DataAnnotations;
using DaltaVik.CustomerUI.Resources;
using DaltaVik.CustomerUI.Domain;
using static Globals.Environment.Constants;



namespace DaltaVik.CustomerUI.Models
{
    public class AllMetersToSave
    {
        public int EquipmentID { get; set; }
        /// <summary>
        /// Kept as a string here, whereas MeterReading.ReadingDate is a DateTime.
        /// </summary>
        public string ReadingDate { get; set; }
        public List<MeterReading> MeterReads { get; set; }

    }
    public class MeterReading
    {
        public int MeterID { get; set; }
        public int MeterReadingID { get; set; }
        public int EquipmentID { get; set; }
        public long DisplayReading { get; set; }
        public long ActualReading { get; set; }
        public string MeterType { get; set; }
        public string MeterDescription { get; set; }
        public DateTime ReadingDate { get; set; }
        public bool IsDue { get; set; }
        public bool IsPastDue { get; set; }
        public bool IsRequired { get; set; }
        public string EstimateChar { get; set; }
        public int Severity { get; set; }
        public int SeverityType { get; set; }
        public bool IsWithinSanityCheck { get; set; }
        public bool IsValid { get; set; }
        public bool IsMissing { get; set; }
        public bool IsRollover { get; set; }
        public int ValidationStatus { get; set; }
        public string ValidationMessage { get; set; }
        public string ReadingDateString
        {
            get
            {
                return DGUtils.FormatValue(ReadingDate, true);
            }
        }


        public string DisplayReadingString
        {
            get
            {
                // N0 is the standard .NET numeric format with no decimal places.
                return DGUtils.FormatValue(DisplayReading, "N0");
            }
        }

        public string Status
        {
            get
            {
                // Past due takes precedence, so a reading flagged both due and past due shows as
                // overdue.
                if (IsPastDue)
                    return DaltaVik.CustomerUI.Resources.ResStrings.OVERDUE;
                else if (!IsDue)
                    return DaltaVik.CustomerUI.Resources.ResStrings.NOT_CURRENTLY_DUE;
                else
                    return DaltaVik.CustomerUI.Resources.ResStrings.NOW_DUE;
            }
        }

        /// <summary>
        /// Returns false at once, without changing any property, when the user lacks the meter read
        /// right. Otherwise it returns true for status 0 or 1 and false for status 2.
        /// </summary>
        public bool Validate()
        {
            if (!DGUtils.SimpleAccessCheck(enmRightsFeatures.MeterReads))
                return false;

            Command cmd = new Command();
            cmd.SetProcedure("MT_MeterReadings_Validate_Ex");
            cmd.AddInt("@vi_MeterID", MeterID);
            // Every call sends a reading ID of 0, an estimate flag of false, and a request to
            // calculate rollover.
            cmd.AddInt("@vi_MeterReadingID", 0);
            // The display value goes in as decimal(18,6), and the actual reading comes back
            // through an output parameter of the same precision.
            cmd.AddDecimal("@vd_Display", Convert.ToDecimal(DisplayReading), 18, 6);
            cmd.AddBool("@vb_CalcRollover", true);
            cmd.AddDecimal("@rd_Actual", Convert.ToDecimal(0.0), 18, 6, Command.ParameterDirection.Output);
            cmd.AddDate("@vd_Date", ReadingDate);
            cmd.AddBool("@vb_IsEstimate", false);
            cmd.AddBool("@rb_IsValid", false, Command.ParameterDirection.Output);
            cmd.AddInt("@ri_Severity", 0, Command.ParameterDirection.Output);
            cmd.AddBool("@rb_WithinSanityCheck", false, Command.ParameterDirection.Output);
            cmd.AddInt("@ri_SeverityType", 0, Command.ParameterDirection.Output);
            cmd.AddBool("@rb_IsRollOver", false, Command.ParameterDirection.Output);

            Connection.ExecuteCommand(cmd);

            Severity = cmd.ParameterID("@ri_Severity");
            SeverityType = cmd.ParameterID("@ri_SeverityType");
            IsWithinSanityCheck = cmd.ParameterBool("@rb_WithinSanityCheck");
            IsValid = cmd.ParameterBool("@rb_IsValid");
            // The actual reading is kept only for valid readings. Convert.ToInt64 rounds a decimal
            // to the nearest whole number, with halves going to the even neighbour, so 12.5
            // becomes 12.
            ActualReading = IsValid ? Convert.ToInt64(cmd.ParameterDecimal("@rd_Actual")) : 0;
            IsRollover = cmd.ParameterBool("@rb_IsRollOver");

            // Starts as OK. The branches below overwrite these values only when the procedure
            // reports a problem.
            ValidationMessage = ResStrings.OK;
            ValidationStatus = 0;
            // A positive SeverityType decides the outcome, and the sanity and validity flags are
            // then not consulted. Zero or a negative value falls through to those flags.
            if (SeverityType > 0)
            {
                switch (SeverityType)
                {
                    case 0:
                        ValidationMessage = ResStrings.OK;
                        ValidationStatus = 0;
                        break;
                    // Types 1 and 4 share the future-read message, and types 2 and 3 the
                    // previous-read message. All four are warnings, so Validate still returns
                    // true, for example true for type 2.
                    case 1:
                        ValidationMessage = ResErrors.THIS_METER_READING_GREATER_THAN_EXISTING_FUTURE_READ;
                        ValidationStatus = 1;
                        break;
                    case 2:
                        ValidationMessage = ResErrors.THIS_METER_READING_LESS_THAN_PREVIOUS_READ;
                        ValidationStatus = 1;
                        break;
                    case 3:
                        ValidationMessage = ResErrors.THIS_METER_READING_LESS_THAN_PREVIOUS_READ;
                        ValidationStatus = 1;
                        break;
                    case 4:
                        ValidationMessage = ResErrors.THIS_METER_READING_GREATER_THAN_EXISTING_FUTURE_READ;
                        ValidationStatus = 1;
                        break;
                    // Future dates and too many digits are errors, so Validate returns false for
                    // them.
                    case 5:
                        ValidationMessage = ResErrors.THE_METER_READING_DATE_PROVIDED_IS_IN_THE_FUTURE;
                        ValidationStatus = 2;
                        break;
                    case 6:
                        ValidationMessage = ResErrors.THE_EQUIPMENT_METER_DOES_NOT_ALLOW_THIS_MANY_DIGITS;
                        ValidationStatus = 2;
                        break;
                    default:
                        // Any other type is an error whose message includes the number, for
                        // example 9 formatted into the dealer-contact text.
                        ValidationMessage = string.Format(ResErrors.THERE_IS_A_PROBLEM_WITH_THE_ENTERED_METER_CONTACT_DEALER, SeverityType.ToString());
                        ValidationStatus = 2;
                        break;
                }
            }
            else
            {
                // The sanity check is tested first, so a failed sanity check stays a warning even
                // when IsValid is also false.
                if (!IsWithinSanityCheck)
                {
                    ValidationMessage = ResErrors.THIS_METER_READING_IS_UNREASONABLY_HIGH;
                    ValidationStatus = 1;
                }
                else if (!IsValid)
                {
                    ValidationMessage = ResErrors.THIS_METER_READING_IS_NOT_VALID;
                    ValidationStatus = 2;
                }
            }

            // IsMissing is not set here. When a caller has set it, this message replaces any
            // earlier one but ValidationStatus is kept, so the return value does not change.
            if (IsMissing)
            {
                ValidationMessage = ResErrors.THIS_METER_READING_IS_A_REQUIRED_MEMBER_OF_A_METER_GROUP;
            }

            return ValidationStatus < 2;
        }
    }



}
