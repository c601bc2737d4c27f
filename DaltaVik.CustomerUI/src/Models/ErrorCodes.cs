/*
 * Int32 codes 0 through 13. The user management actions pass UnknownException (2) as errorCode,
 * with SeverityCodes.Warning, when redirecting to the Gateway Error action. Several codes, such as
 * the ...Successful ones, name successful outcomes rather than failures.
 */
using System;

namespace DaltaVik.CustomerUI.Models
{
	public struct ErrorCodes
	{
		public const Int32 Unknown = 0;

		public const Int32 UnauthorizedAccess = 1;
		public const Int32 UnknownException = 2;
		public const Int32 InsufficientRights = 3;
		public const Int32 ServiceCallEntrySuccessful = 4;
		public const Int32 MeterReadEntrySuccessful = 5;
		public const Int32 SalesOrderEntrySuccessful = 6;
		public const Int32 NotSetUpForMeterReads = 7;
		public const Int32 EquipNotMatchedWithCustomer = 8;
		public const Int32 EquipmentRequestNotFound = 9;
		public const Int32 FileWasNotFound = 10;
		public const Int32 UserNotConnectedToCompany = 11;
		public const Int32 SalesOrderEntrySuccessfulSomeItemsWillBeReviewed = 12;
		public const Int32 TheInformationReferencedInTheScannedCodeDoesNotMatch = 13;
	}
}
