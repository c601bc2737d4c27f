/*
 * View models for the service call pages: a titled, searchable list of calls, the labor, material,
 * problem and repair lines of a call, and the per-status values and show flags of the summary.
 */
using System;
using System.Collections.Generic;

namespace DaltaVik.CustomerUI.Models
{
    public class ServiceCallList
    {
        public string ListTitle { get; set; }
        public string SearchText { get; set; }
        /// <summary>
        /// A field that starts as an empty list, so a view can loop over it before any call is
        /// added.
        /// </summary>
        public List<ServiceCall> ServiceCalls = new List<ServiceCall>();
    }

    public class ServiceCallLabor
    {
        public string Technician { get; set; }
        public string Activity { get; set; }
        public DateTime ArrivalDate { get; set; }
        public string Remarks { get; set; }
    }

    public class ServiceCallMaterial
    {
        public string Item { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
    }

    public class ServiceCallProblem
    {
        public string Description { get; set; }
    }

    public class ServiceCallRepair
    {
        public string Description { get; set; }
    }

    public class ServiceCallsSummaryValues
    {
        /// <summary>
        /// Each value starts as an empty string, so a view shows a blank rather than null when a
        /// status is not filled in.
        /// </summary>
        public string PendingCalls = "";
        public string ScheduledCalls = "";
        public string DispatchedCalls = "";
        public string OnHoldCalls = "";
        public string ClearedCalls = "";
        public string InvoicedCalls = "";
        public string CallHistory = "";
        /// <summary>
        /// The Show flags start false, so a section stays hidden unless the code filling this model
        /// turns it on.
        /// </summary>
        public bool ShowClearedCalls = false;
        public bool ShowInvoicedCalls = false;
        public bool ShowOnHoldCalls = false;
        public bool ShowCallHistory = false;
    }
}
