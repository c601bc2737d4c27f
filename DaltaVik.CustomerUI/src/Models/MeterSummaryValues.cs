/*
 * Holds summary figures for meters, equipment and open move orders as ready-made strings, plus a
 * flag for whether the equipment move option is shown. No logic is attached.
 */
using System;
using System.Web;
using System.Web.Mvc;
using DG.DB;
using System.ComponentModel.DataAnnotations;
using DaltaVik.CustomerUI.Resources;
using DaltaVik.CustomerUI.Domain;
using static Globals.Environment.Constants;
namespace DaltaVik.CustomerUI.Models
{
    public class MeterSummaryValues
    {
        public string MetersDue;
        public string MetersAll;
    }
    public class EquipmentSummaryValues
    {
        public string OnRecord;
        public string OnContract;
        public string OffContract;
        public bool ShowEquipmentMove;
    }

    public class EquipmentMoveOrdersSummaryValues
    {
        public string OpenMoves = "";
    }
}
