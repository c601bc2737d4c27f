namespace DG.CCP.W {

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class ResponseType {
        private string responseIndicatorField;
        private string responseCodeField;
        private string responseMessageField;

        public ResponseType() {
        }

        public string ResponseIndicator {
            get { return responseIndicatorField; }
            set { responseIndicatorField = value; }
        }

        public string ResponseCode {
            get { return responseCodeField; }
            set { responseCodeField = value; }
        }

        public string ResponseMessage {
            get { return responseMessageField; }
            set { responseMessageField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class MerchantType {
        private string merchantIDField;
        private string merchantKeyField;

        public MerchantType() {
        }

        public MerchantType(string sID, string sKey) {
            merchantIDField = sID;
            merchantKeyField = sKey;
        }

        public string MerchantID {
            get { return merchantIDField; }
            set { merchantIDField = value; }
        }

        public string MerchantKey {
            get { return merchantKeyField; }
            set { merchantKeyField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultAccountResponseType {
        private ResponseType responseField;
        private VaultAccountType vaultAccountField;
        private MerchantType merchantField;

        public VaultAccountResponseType() {
        }

        public ResponseType Response {
            get { return responseField; }
            set { responseField = value; }
        }

        public VaultAccountType VaultAccount {
            get { return vaultAccountField; }
            set { vaultAccountField = value; }
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultAccountType {
        private CompanyType companyField;
        private PersonType contactField;

        public VaultAccountType() {
        }

        public CompanyType Company {
            get { return companyField; }
            set { companyField = value; }
        }

        public PersonType Contact {
            get { return contactField; }
            set { contactField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class CompanyType {
        private string nameField;
        private AddressType addressField;

        public CompanyType() {
        }

        public string Name {
            get { return nameField; }
            set { nameField = value; }
        }

        public AddressType Address {
            get { return addressField; }
            set { addressField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class AddressType {
        private string addressLine1Field;
        private string addressLine2Field;
        private string cityField;
        private string stateField;
        private string zipCodeField;
        private string countryField;
        private string emailAddressField;
        private string telephoneField;
        private string faxField;

        public AddressType() {
        }

        public AddressType(string add1, string add2, string city, string state, string zip, string country, string email, string phone, string fax) {
            addressLine1Field = add1;
            addressLine2Field = add2;
            cityField = city;
            stateField = state;
            zipCodeField = zip;
            countryField = country;
            emailAddressField = email;
            telephoneField = phone;
            faxField = fax;
        }

        public string AddressLine1 {
            get { return addressLine1Field; }
            set { addressLine1Field = value; }
        }

        public string AddressLine2 {
            get { return addressLine2Field; }
            set { addressLine2Field = value; }
        }

        public string City {
            get { return cityField; }
            set { cityField = value; }
        }

        public string State {
            get { return stateField; }
            set { stateField = value; }
        }

        public string ZipCode {
            get { return zipCodeField; }
            set { zipCodeField = value; }
        }

        public string Country {
            get { return countryField; }
            set { countryField = value; }
        }

        public string EmailAddress {
            get { return emailAddressField; }
            set { emailAddressField = value; }
        }

        public string Telephone {
            get { return telephoneField; }
            set { telephoneField = value; }
        }

        public string Fax {
            get { return faxField; }
            set { faxField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class PersonType {
        private NameType nameField;
        private AddressType addressField;
        private CompanyType companyField;

        public PersonType() {
        }

        public PersonType(NameType name, AddressType address) {
            nameField = name;
            addressField = address;
        }

        public NameType Name {
            get { return nameField; }
            set { nameField = value; }
        }

        public AddressType Address {
            get { return addressField; }
            set { addressField = value; }
        }

        public CompanyType Company {
            get { return companyField; }
            set { companyField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class NameType {
        private string firstNameField;
        private string miField;
        private string lastNameField;

        public NameType() {
        }

        public NameType(string firstname, string middleinitial, string lastname) {
            firstNameField = firstname;
            miField = middleinitial;
            lastNameField = lastname;
        }

        public string FirstName {
            get { return firstNameField; }
            set { firstNameField = value; }
        }

        public string MI {
            get { return miField; }
            set { miField = value; }
        }

        public string LastName {
            get { return lastNameField; }
            set { lastNameField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultStatusQueryResponseType {
        private ResponseType responseField;
        private VaultResponseType vaultResponseField;

        public VaultStatusQueryResponseType() {
        }

        public ResponseType Response {
            get { return responseField; }
            set { responseField = value; }
        }

        public VaultResponseType VaultResponse {
            get { return vaultResponseField; }
            set { vaultResponseField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultResponseType {
        private ResponseType responseField;
        private string gUIDField;
        private string expirationDateField;
        private string last4Field;
        private string paymentDescriptionField;
        private string paymentTypeIDField;

        public VaultResponseType() {
        }

        public ResponseType Response {
            get { return responseField; }
            set { responseField = value; }
        }

        public string GUID {
            get { return gUIDField; }
            set { gUIDField = value; }
        }

        public string ExpirationDate {
            get { return expirationDateField; }
            set { expirationDateField = value; }
        }

        public string Last4 {
            get { return last4Field; }
            set { last4Field = value; }
        }

        public string PaymentDescription {
            get { return paymentDescriptionField; }
            set { paymentDescriptionField = value; }
        }

        public string PaymentTypeID {
            get { return paymentTypeIDField; }
            set { paymentTypeIDField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class RecurringStatusQueryResponseType {
        private ResponseType[] responsesField;
        private TransactionResponseType[] transactionResponsesField;
        private TransactionSettlementStatusType[] transactionSettlementStatusesField;
        private PersonType[] customersField;

        public RecurringStatusQueryResponseType() {
        }

        public ResponseType[] Responses {
            get { return responsesField; }
            set { responsesField = value; }
        }

        public TransactionResponseType[] TransactionResponses {
            get { return transactionResponsesField; }
            set { transactionResponsesField = value; }
        }

        public TransactionSettlementStatusType[] TransactionSettlementStatuses {
            get { return transactionSettlementStatusesField; }
            set { transactionSettlementStatusesField = value; }
        }

        public PersonType[] Customers {
            get { return customersField; }
            set { customersField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class TransactionResponseType {
        private string authCodeField;
        private string aVSResultField;
        private string cVVResultField;
        private string vANReferenceField;
        private string transactionIDField;
        private string last4Field;
        private string paymentDescriptionField;
        private double amountField;
        private string paymentTypeIDField;
        private string reference1Field;
        private string transactionDateField;
        private string auxiliaryDataField;
        private string entryModeField;
        private double taxAmountField;
        private double shippingAmountField;

        public TransactionResponseType() {
        }

        public string AuthCode {
            get { return authCodeField; }
            set { authCodeField = value; }
        }

        public string AVSResult {
            get { return aVSResultField; }
            set { aVSResultField = value; }
        }

        public string CVVResult {
            get { return cVVResultField; }
            set { cVVResultField = value; }
        }

        public string VANReference {
            get { return vANReferenceField; }
            set { vANReferenceField = value; }
        }

        public string TransactionID {
            get { return transactionIDField; }
            set { transactionIDField = value; }
        }

        public string Last4 {
            get { return last4Field; }
            set { last4Field = value; }
        }

        public string PaymentDescription {
            get { return paymentDescriptionField; }
            set { paymentDescriptionField = value; }
        }

        public double Amount {
            get { return amountField; }
            set { amountField = value; }
        }

        public string PaymentTypeID {
            get { return paymentTypeIDField; }
            set { paymentTypeIDField = value; }
        }

        public string Reference1 {
            get { return reference1Field; }
            set { reference1Field = value; }
        }

        public string TransactionDate {
            get { return transactionDateField; }
            set { transactionDateField = value; }
        }

        public string AuxiliaryData {
            get { return auxiliaryDataField; }
            set { auxiliaryDataField = value; }
        }

        public string EntryMode {
            get { return entryModeField; }
            set { entryModeField = value; }
        }

        public double TaxAmount {
            get { return taxAmountField; }
            set { taxAmountField = value; }
        }

        public double ShippingAmount {
            get { return shippingAmountField; }
            set { shippingAmountField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class TransactionSettlementStatusType {
        private string transactionTypeField;
        private string settlementTypeField;
        private string settlementDateField;
        private string batchReferenceField;

        public TransactionSettlementStatusType() {
        }

        public string TransactionType {
            get { return transactionTypeField; }
            set { transactionTypeField = value; }
        }

        public string SettlementType {
            get { return settlementTypeField; }
            set { settlementTypeField = value; }
        }

        public string SettlementDate {
            get { return settlementDateField; }
            set { settlementDateField = value; }
        }

        public string BatchReference {
            get { return batchReferenceField; }
            set { batchReferenceField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class TransactionStatusQueryResponseType {
        private ResponseType responseField;
        private VaultResponseType vaultResponseField;
        private RecurringResponseType recurringResponseField;
        private TransactionResponseType transactionResponseField;
        private TransactionSettlementStatusType transactionSettlementStatusField;
        private PersonType customerField;

        public TransactionStatusQueryResponseType() {
        }

        public ResponseType Response {
            get { return responseField; }
            set { responseField = value; }
        }

        public VaultResponseType VaultResponse {
            get { return vaultResponseField; }
            set { vaultResponseField = value; }
        }

        public RecurringResponseType RecurringResponse {
            get { return recurringResponseField; }
            set { recurringResponseField = value; }
        }

        public TransactionResponseType TransactionResponse {
            get { return transactionResponseField; }
            set { transactionResponseField = value; }
        }

        public TransactionSettlementStatusType TransactionSettlementStatus {
            get { return transactionSettlementStatusField; }
            set { transactionSettlementStatusField = value; }
        }

        public PersonType Customer {
            get { return customerField; }
            set { customerField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class RecurringResponseType {
        private string recurringIDField;

        public RecurringResponseType() {
        }

        public string RecurringID {
            get { return recurringIDField; }
            set { recurringIDField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class BatchResponseType {
        private ResponseType responseField;
        private string batchNumberField;
        private string batchReferenceField;
        private double netField;
        private int countField;
        private BatchPaymentType batchPaymentField;

        public BatchResponseType() {
        }

        public ResponseType Response {
            get { return responseField; }
            set { responseField = value; }
        }

        public string BatchNumber {
            get { return batchNumberField; }
            set { batchNumberField = value; }
        }

        public string BatchReference {
            get { return batchReferenceField; }
            set { batchReferenceField = value; }
        }

        public double Net {
            get { return netField; }
            set { netField = value; }
        }

        public int Count {
            get { return countField; }
            set { countField = value; }
        }

        public BatchPaymentType BatchPayment {
            get { return batchPaymentField; }
            set { batchPaymentField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class PaymentResponseType {
        private ResponseType responseField;
        private VaultResponseType vaultResponseField;
        private RecurringResponseType recurringResponseField;
        private TransactionResponseType transactionResponseField;
        private PersonType customerField;

        public PaymentResponseType() {
        }

        public ResponseType Response {
            get { return responseField; }
            set { responseField = value; }
        }

        public VaultResponseType VaultResponse {
            get { return vaultResponseField; }
            set { vaultResponseField = value; }
        }

        public RecurringResponseType RecurringResponse {
            get { return recurringResponseField; }
            set { recurringResponseField = value; }
        }

        public TransactionResponseType TransactionResponse {
            get { return transactionResponseField; }
            set { transactionResponseField = value; }
        }

        public PersonType Customer {
            get { return customerField; }
            set { customerField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class AccountQueryType {
        private MerchantType merchantField;

        public AccountQueryType() {
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultOperationUIType {
        private UIFieldType accountNumberField;

        public VaultOperationUIType() {
        }

        public UIFieldType AccountNumber {
            get { return accountNumberField; }
            set { accountNumberField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class UIFieldType {
        private bool enabledField;
        private bool visibleField;

        public UIFieldType() {
        }

        public UIFieldType(bool enabled, bool visible) {
            enabledField = enabled;
            visibleField = visible;
        }

        public bool Enabled {
            get { return enabledField; }
            set { enabledField = value; }
        }

        public bool Visible {
            get { return visibleField; }
            set { visibleField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class UIAddressType {
        private UIFieldType addressLine1Field;
        private UIFieldType addressLine2Field;
        private UIFieldType cityField;
        private UIFieldType stateField;
        private UIFieldType zipCodeField;
        private UIFieldType countryField;
        private UIFieldType emailAddressField;
        private UIFieldType telephoneField;
        private UIFieldType faxField;

        public UIAddressType() {
        }

        public UIAddressType(bool DisableAddress) {
            if (DisableAddress) {
                addressLine1Field = new UIFieldType(false, true);
                addressLine2Field = new UIFieldType(false, false);
                cityField = new UIFieldType(false, true);
                stateField = new UIFieldType(false, true);
                zipCodeField = new UIFieldType(false, true);
                countryField = new UIFieldType(false, false);
                emailAddressField = new UIFieldType(false, false);
                telephoneField = new UIFieldType(false, true);
                faxField = new UIFieldType(false, false);
            }
        }

        public UIFieldType AddressLine1 {
            get { return addressLine1Field; }
            set { addressLine1Field = value; }
        }

        public UIFieldType AddressLine2 {
            get { return addressLine2Field; }
            set { addressLine2Field = value; }
        }

        public UIFieldType City {
            get { return cityField; }
            set { cityField = value; }
        }

        public UIFieldType State {
            get { return stateField; }
            set { stateField = value; }
        }

        public UIFieldType ZipCode {
            get { return zipCodeField; }
            set { zipCodeField = value; }
        }

        public UIFieldType Country {
            get { return countryField; }
            set { countryField = value; }
        }

        public UIFieldType EmailAddress {
            get { return emailAddressField; }
            set { emailAddressField = value; }
        }

        public UIFieldType Telephone {
            get { return telephoneField; }
            set { telephoneField = value; }
        }

        public UIFieldType Fax {
            get { return faxField; }
            set { faxField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class UINameType {
        private UIFieldType firstNameField;
        private UIFieldType miField;
        private UIFieldType lastNameField;

        public UINameType() {
        }

        public UINameType(bool DisableName) {
            if (DisableName) {
                firstNameField = new UIFieldType(false, true);
                miField = new UIFieldType(false, true);
                lastNameField = new UIFieldType(false, true);
            }
        }

        public UIFieldType FirstName {
            get { return firstNameField; }
            set { firstNameField = value; }
        }

        public UIFieldType MI {
            get { return miField; }
            set { miField = value; }
        }

        public UIFieldType LastName {
            get { return lastNameField; }
            set { lastNameField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class UIPersonType {
        private UINameType nameField;
        private UIAddressType addressField;

        public UIPersonType() {
        }

        public UIPersonType(UINameType name, UIAddressType address) {
            nameField = name;
            addressField = address;
        }

        public UINameType Name {
            get { return nameField; }
            set { nameField = value; }
        }

        public UIAddressType Address {
            get { return addressField; }
            set { addressField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class UITransactionBaseType {
        private UIFieldType reference1Field;
        private UIFieldType amountField;
        private UIFieldType taxAmountField;
        private UIFieldType shippingAmountField;
        private UIFieldType authCodeField;

        public UITransactionBaseType() {
        }

        public UITransactionBaseType(bool DisableFields) {
            if (DisableFields) {
                reference1Field = new UIFieldType(false, false);
                amountField = new UIFieldType(false, true);
                taxAmountField = new UIFieldType(false, false);
                shippingAmountField = new UIFieldType(false, false);
                authCodeField = new UIFieldType(false, false);
            }
        }

        public UIFieldType Reference1 {
            get { return reference1Field; }
            set { reference1Field = value; }
        }

        public UIFieldType Amount {
            get { return amountField; }
            set { amountField = value; }
        }

        public UIFieldType TaxAmount {
            get { return taxAmountField; }
            set { taxAmountField = value; }
        }

        public UIFieldType ShippingAmount {
            get { return shippingAmountField; }
            set { shippingAmountField = value; }
        }

        public UIFieldType AuthCode {
            get { return authCodeField; }
            set { authCodeField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class SinglePaymentUIType {
        private UITransactionBaseType transactionBaseField;
        private UIPersonType customerField;
        private bool postAuthorizationAnalysisField;
        private bool cVVPromptField;
        private bool canEditAccountField;
        private bool canUseExternalDeviceField;

        public SinglePaymentUIType() {
        }

        public SinglePaymentUIType(bool DisableTransactionFields) {
            if (DisableTransactionFields) {
                transactionBaseField = new UITransactionBaseType(DisableTransactionFields);
                customerField = new UIPersonType(new UINameType(true), new UIAddressType(true));
                postAuthorizationAnalysisField = false;
                cVVPromptField = true;
                canEditAccountField = false;
                canUseExternalDeviceField = true;
            }
        }

        public UITransactionBaseType TransactionBase {
            get { return transactionBaseField; }
            set { transactionBaseField = value; }
        }

        public UIPersonType Customer {
            get { return customerField; }
            set { customerField = value; }
        }

        public bool PostAuthorizationAnalysis {
            get { return postAuthorizationAnalysisField; }
            set { postAuthorizationAnalysisField = value; }
        }

        public bool CVVPrompt {
            get { return cVVPromptField; }
            set { cVVPromptField = value; }
        }

        public bool CanEditAccount {
            get { return canEditAccountField; }
            set { canEditAccountField = value; }
        }

        public bool CanUseExternalDevice {
            get { return canUseExternalDeviceField; }
            set { canUseExternalDeviceField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class UIType {
        private SinglePaymentUIType singlePaymentField;
        private VaultOperationUIType vaultOperationField;

        public UIType() {
        }

        public UIType(bool DisableFields) {
            singlePaymentField = new SinglePaymentUIType(DisableFields);
        }

        public SinglePaymentUIType SinglePayment {
            get { return singlePaymentField; }
            set { singlePaymentField = value; }
        }

        public VaultOperationUIType VaultOperation {
            get { return vaultOperationField; }
            set { vaultOperationField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultOperationType {
        private string vaultIDField;
        private MerchantType merchantField;
        private VaultStorageType vaultStorageField;

        public VaultOperationType() {
        }

        public string VaultID {
            get { return vaultIDField; }
            set { vaultIDField = value; }
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }

        public VaultStorageType VaultStorage {
            get { return vaultStorageField; }
            set { vaultStorageField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultStorageType {
        private string gUIDField;
        private VaultServiceType serviceField;

        public VaultStorageType() {
        }

        public string GUID {
            get { return gUIDField; }
            set { gUIDField = value; }
        }

        public VaultServiceType Service {
            get { return serviceField; }
            set { serviceField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class VaultStatusQueryType {
        private MerchantType merchantField;
        private string vaultIDField;

        public VaultStatusQueryType() {
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }

        public string VaultID {
            get { return vaultIDField; }
            set { vaultIDField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class RecurringStatusQueryType {
        private MerchantType merchantField;
        private string recurringIDField;
        private string startDateField;
        private string endDateField;

        public RecurringStatusQueryType() {
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }

        public string RecurringID {
            get { return recurringIDField; }
            set { recurringIDField = value; }
        }

        public string StartDate {
            get { return startDateField; }
            set { startDateField = value; }
        }

        public string EndDate {
            get { return endDateField; }
            set { endDateField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class TransactionStatusQueryType {
        private MerchantType merchantField;
        private string transactionIDField;

        public TransactionStatusQueryType() {
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }

        public string TransactionID {
            get { return transactionIDField; }
            set { transactionIDField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class BatchType {
        private MerchantType merchantField;
        private double netField;
        private int countField;
        private BatchPaymentType batchPaymentField;

        public BatchType() {
        }

        public MerchantType Merchant {
            get { return merchantField; }
            set { merchantField = value; }
        }

        public double Net {
            get { return netField; }
            set { netField = value; }
        }

        public int Count {
            get { return countField; }
            set { countField = value; }
        }

        public BatchPaymentType BatchPayment {
            get { return batchPaymentField; }
            set { batchPaymentField = value; }
        }
    }

    [System.Serializable]
    [System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.DesignerCategory("code")]
    public class PostbackType {
        private string httpsUrlField;

        public PostbackType() {
        }

        public string HttpsUrl {
            get { return httpsUrlField; }
            set { httpsUrlField = value; }
        }
    }
}
