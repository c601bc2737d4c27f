using System.Xml.Serialization;

namespace DG.CCP.W
{
	/// <remarks/>
	public enum enmSageTransactionTypes
	{
	    /// <remarks/>
	    Sale_NO_UI			    = 1,

	    /// <remarks/>
	    Authorization_NO_UI     = 2,

	    /// <remarks/>
	    Capture_NO_UI    	    = 3,

	    /// <remarks/>
	    Void_NO_UI       	    = 4,

        /// <remarks/>
        Force_NO_UI             = 5,

	    /// <remarks/>
	    Credit_NO_UI 		    = 6,

        /// <remarks/>
        Credit_Without_Reference_NO_UI = 7,

        /// <remarks/>
	    Sale_UI 		        = 11,

	    /// <remarks/>
	    Authorization_UI 	    = 12,

	    /// <remarks/>
	    Capture_UI 	            = 13,

        /// <remarks/>
        Force_UI                = 15,

        /// <remarks/>
	    Credit_UI   	        = 16,

        /// <remarks/>
        Credit_Without_Reference_UI = 17
	}
}
