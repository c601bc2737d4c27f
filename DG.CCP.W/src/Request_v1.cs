using System;
using System.Xml.Serialization;
using System.Web;
using System.Text;
using System.IO;
using System.Net;

namespace DG.CCP.W
{

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = true)]
    public class Request_v1 
    {
        #region Private Fields

        private ApplicationType applicationField;

        private PaymentType[] paymentsField;

        private BatchType batchField;

        private TransactionStatusQueryType[] transactionStatusQueriesField;

        private RecurringStatusQueryType[] recurringStatusQueriesField;

        private VaultStatusQueryType vaultStatusQueryField;

        private VaultOperationType vaultOperationField;

        private VaultAccountType vaultAccountField;
        
        private UIType uiField;

        private AccountQueryType accountQueryField;

        private PostbackType postbackField;
        #endregion

        #region Public Properties

        /// <remarks/>
        public ApplicationType Application
        {
            get
            {
                return this.applicationField;
            }
            set
            {
                this.applicationField = value;
            }
        }

        /// <remarks/>
        public PaymentType[] Payments
        {
            get
            {
                return this.paymentsField;
            }
            set
            {
                this.paymentsField = value;
            }
        }

        /// <remarks/>
        public BatchType Batch
        {
            get
            {
                return this.batchField;
            }
            set
            {
                this.batchField = value;
            }
        }

        /// <remarks/>
        public TransactionStatusQueryType[] TransactionStatusQueries
        {
            get
            {
                return this.transactionStatusQueriesField;
            }
            set
            {
                this.transactionStatusQueriesField = value;
            }
        }

        /// <remarks/>
        public RecurringStatusQueryType[] RecurringStatusQueries
        {
            get
            {
                return this.recurringStatusQueriesField;
            }
            set
            {
                this.recurringStatusQueriesField = value;
            }
        }

        /// <remarks/>
        public VaultStatusQueryType VaultStatusQuery
        {
            get
            {
                return this.vaultStatusQueryField;
            }
            set
            {
                this.vaultStatusQueryField = value;
            }
        }

        /// <remarks/>
        public VaultOperationType VaultOperation
        {
            get
            {
                return this.vaultOperationField;
            }
            set
            {
                this.vaultOperationField = value;
            }
        }

        /// <remarks/>
        public VaultAccountType VaultAccount
        {
            get
            {
                return this.vaultAccountField;
            }
            set
            {
                this.vaultAccountField = value;
            }
        }

        /// <remarks/>
        public UIType UI 
        {
            get 
            {
                return this.uiField;
            }
            set 
            {
                this.uiField = value;
            }
        }

        /// <remarks/>
        public AccountQueryType AccountQuery
        {
            get
            {
                return this.accountQueryField;
            }
            set
            {
                this.accountQueryField = value;
            }
        }
        

        /// <remarks/>
        public PostbackType Postback 
        {
            get 
            {
                return this.postbackField;
            }
            set 
            {
                this.postbackField = value;
            }
        }
        #endregion


        public Response_v1 GetResponse(string sURL)
        {
            XmlSerializer xmls = new XmlSerializer(typeof(Request_v1));

            System.IO.Stream fs = new MemoryStream();
            xmls.Serialize(System.Xml.XmlWriter.Create(fs), this);

            System.IO.StreamReader sr = new StreamReader(fs);
            fs.Position = 0;
            string sXML = sr.ReadToEnd();
            fs.Close();

            string sRequest = "request=" + HttpUtility.UrlEncode(sXML);
            byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(sRequest);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sURL);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = requestBytes.Length;
            Stream requestStream = req.GetRequestStream();
            requestStream.Write(requestBytes, 0, requestBytes.Length);
            requestStream.Close();


            WebResponse wr = req.GetResponse();
            Console.WriteLine(((HttpWebResponse)wr).StatusDescription);
            requestStream = wr.GetResponseStream();

            xmls = new XmlSerializer(typeof(Response_v1));

            TextReader reader = new StreamReader(requestStream, System.Text.Encoding.UTF8);
            Response_v1 MyResponse;
            try
            {
                MyResponse = (Response_v1)xmls.Deserialize(reader);
            }
            finally
            {
                requestStream.Close();
                wr.Close();
            }


            return MyResponse;
        }
    }
}
