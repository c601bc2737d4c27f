using System;
using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	public class RecurringType	{
		
		private ScheduleType scheduleField;
		
		private int intervalField;
		
		private int dayOfMonthField;
		
		private string startDateField;
		
		private double amountField;
		
		private int timesToProcessField;
		
		private NonBusinessDayType nonBusinessDayField;
		
		/// <remarks/>
		public ScheduleType Schedule
		{
			get
			{
				return scheduleField;
			}
			set
			{
				scheduleField = value;
			}
		}
		
		/// <remarks/>
		public int Interval
		{
			get
			{
				return intervalField;
			}
			set
			{
				intervalField = value;
			}
		}
		
		/// <remarks/>
		public int DayOfMonth
		{
			get
			{
				return dayOfMonthField;
			}
			set
			{
				dayOfMonthField = value;
			}
		}
		
		/// <remarks/>
		public string StartDate
		{
			get
			{
				return startDateField;
			}
			set
			{
				startDateField = value;
			}
		}
		
		/// <remarks/>
		public double Amount
		{
			get
			{
				return amountField;
			}
			set
			{
				amountField = value;
			}
		}
		
		/// <remarks/>
		public int TimesToProcess
		{
			get
			{
				return timesToProcessField;
			}
			set
			{
				timesToProcessField = value;
			}
		}
		
		/// <remarks/>
		public NonBusinessDayType NonBusinessDay
		{
			get
			{
				return nonBusinessDayField;
			}
			set
			{
				nonBusinessDayField = value;
			}
		}
	}
}
