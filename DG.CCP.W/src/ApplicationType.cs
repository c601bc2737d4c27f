using System;


namespace DG.CCP.W
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ApplicationType
    {
        private string applicationIDField;

        private string languageIDField;

        /// <remarks/>
        public string ApplicationID
        {
            get
            {
                return this.applicationIDField;
            }
            set
            {
                this.applicationIDField = value;
            }
        }

        /// <remarks/>
        public string LanguageID
        {
            get
            {
                return this.languageIDField;
            }
            set
            {
                this.languageIDField = value;
            }
        }

        public ApplicationType()
        {
            this.ApplicationID = "YOUR_APPLICATION_ID";
            this.LanguageID = "EN";
        }

    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class AccountQueryResponseType
    {
        #region Private Fields

        private ResponseType responseField;

        private MerchantType merchantField;

        private string[] servicesField;

        private bool activeField;

        #endregion

        #region Public Properties

        /// <remarks/>
        public ResponseType Response 
        {
            get 
            {
                return this.responseField;
            }
            set 
            {
                this.responseField = value;
            }
        }

        /// <remarks/>
        public MerchantType Merchant
        {
            get
            {
                return this.merchantField;
            }
            set
            {
                this.merchantField = value;
            }
        }

        /// <remarks/>
        public string[] Services
        {
            get
            {
                return this.servicesField;
            }
            set
            {
                this.servicesField = value;
            }
        }

        /// <remarks/>
        public bool Active 
        {
            get 
            {
                return this.activeField;
            }
            set 
            {
                this.activeField = value;
            }
        }
        #endregion
    }
}
