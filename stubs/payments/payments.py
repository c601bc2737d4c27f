#!/usr/bin/env python3
"""Stand-in for the Worldpay Element and Sage (NET1) payment services that DG.CCP.W calls.

It keeps a vault (cards and bank accounts, under ids it makes) and the transactions made on them in
<folder>/payments.json, and answers from what it was given; no card is ever charged. It serves, on the
address in payments.conf:
  /element/hosted                 the hosted payments page: GET ?TransactionSetupID=..., then POST the card form;
                                  it sends the browser back to the set-up's ReturnURL with the vault's answer
  /element/{transaction,services,reporting}/<call>   the Element Express APIs
  /sage/hosted                    Sage Exchange: the hosted payment page (a form post with redirect_url) and
                                  its XML requests (request=<Request_v1>, answered with <Response_v1>)
  /sage/<service>/<call>          the Sage web services
The client stand-ins (*.cs here) post each call as form fields (objects as Type.Property) and read form fields back.

usage: payments.py start|stop|serve <folder>
"""
import html, json, os, random, signal, socket, subprocess, sys, time, uuid
import xml.etree.ElementTree as ET
from datetime import date, datetime
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
BRANDS = [("34", "Amex", "3"), ("37", "Amex", "3"), ("36", "Diners Club", "O"), ("38", "Diners Club", "O"),
          ("35", "JCB", "7"), ("4", "Visa", "4"), ("5", "Mastercard", "5"), ("6", "Discover", "6")]
SAGE_TYPES = {"checking": "C", "savings": "S"}


class Refused(Exception):
    pass


def settings():
    conf = {}
    for line in open(os.path.join(HERE, "payments.conf")):
        if "=" in line and not line.startswith("#"):
            key, value = line.strip().split("=", 1)
            conf[key] = value
    return conf["PAY_HOST"], int(conf["PAY_PORT"])


class Store:
    """The vault and the transactions, kept in a JSON file."""

    def __init__(self, folder):
        self.path = os.path.join(folder, "payments.json")
        self.data = {"accounts": {}, "transactions": {}, "setups": {}, "vault_ops": {}, "seq": 1000000}
        if os.path.exists(self.path):
            self.data = json.load(open(self.path))

    def save(self):
        with open(self.path + ".new", "w") as f:
            json.dump(self.data, f, indent=1)
        os.replace(self.path + ".new", self.path)

    def next_id(self):
        self.data["seq"] += 1
        return str(self.data["seq"])

    def account(self, merchant, account_id, kinds=None):
        a = self.data["accounts"].get(account_id or "")
        if a is None or a["merchant"] != merchant:
            raise Refused("Payment account %s not found" % account_id)
        if kinds and a["kind"] not in kinds:
            raise Refused("Payment account %s is a %s account" % (account_id, a["kind"]))
        return a

    def transaction(self, merchant, key, value, types, statuses=None):
        for t in self.data["transactions"].values():
            if t["merchant"] == merchant and value and t.get(key) == value:
                if t["type"] not in types or (statuses and t["status"] not in statuses):
                    raise Refused("Transaction %s is a %s (%s)" % (value, t["type"], t["status"]))
                return t
        raise Refused("Transaction %s not found" % value)

    def add_account(self, merchant, kind, **fields):
        a = dict(fields, id=uuid.uuid4().hex.upper(), merchant=merchant, kind=kind)
        self.data["accounts"][a["id"]] = a
        return a

    def add_transaction(self, merchant, kind, account, amount, status, parent=None, **fields):
        """A transaction on a card or bank account; it keeps what the account was then."""
        if amount is not None and amount <= 0:
            raise Refused("Amount must be more than 0")
        t = dict(fields, id=self.next_id(), merchant=merchant, type=kind, amount=amount, status=status, parent=parent,
                 approval="%06d" % random.randrange(1000000), reference=uuid.uuid4().hex[:10].upper(),
                 time=datetime.now().strftime("%Y-%m-%d %H:%M:%S"),
                 account={k: account.get(k, "") for k in ("id", "kind", "last4", "brand", "month", "year")})
        self.data["transactions"][t["id"]] = t
        return t


def money(text):
    try:
        return round(float(text), 2)
    except (TypeError, ValueError):
        raise Refused("Amount '%s' is not a number" % text)


def card_from_form(form):
    """The card typed on a hosted page: number (Luhn-checked), expiry, holder."""
    number = "".join(c for c in form.get("CardNumber", "") if c != " ")
    digits = [int(c) for c in reversed(number)] if number.isdigit() else []
    luhn = sum(d if i % 2 == 0 else (d * 2 - 9 if d > 4 else d * 2) for i, d in enumerate(digits))
    if not 13 <= len(number) <= 19 or luhn % 10:
        raise Refused("The card number is not valid")
    month, year = expiry(form.get("ExpirationMonth", ""), form.get("ExpirationYear", ""))
    if not form.get("CardholderName", "").strip():
        raise Refused("The name on the card is missing")
    brand = next((b for b in BRANDS if number.startswith(b[0])), ("", "Unknown", "O"))[1]
    return dict(last4=number[-4:], brand=brand, month=month, year=year, holder=form["CardholderName"].strip())


def expiry(month, year):
    if not (month.isdigit() and year.isdigit() and 1 <= int(month) <= 12 and len(year) in (2, 4)):
        raise Refused("The expiry date is not valid")
    month, year = int(month), int(year) % 100 + 2000
    if (year, month) < (date.today().year, date.today().month):
        raise Refused("The card has expired")
    return month, year


def bank_account(number, routing):
    if not (number.isdigit() and 4 <= len(number) <= 17 and routing.isdigit() and len(routing) == 9):
        raise Refused("The bank account or routing number is not valid")
    return dict(last4=number[-4:], routing=routing)


def card_page(action, hidden, holder, amount, cvv, error=""):
    inputs = "".join('<input type="hidden" name="%s" value="%s">\n' % (k, html.escape(v)) for k, v in hidden.items())
    return ("<!DOCTYPE html>\n<html><head><title>Card entry (payment stand-in)</title></head><body>\n"
            "<h1>Enter your card</h1>\n<p>No card is charged here: this page stands in for the payment gateway.</p>\n"
            + ("<p>Amount: %.2f</p>\n" % amount if amount else "") + ('<p style="color:red">%s</p>\n' % html.escape(error) if error else "")
            + '<form method="post" action="%s">\n%s' % (action, inputs)
            + '<p>Name on card <input name="CardholderName" value="%s"></p>\n' % html.escape(holder)
            + '<p>Card number <input name="CardNumber" autocomplete="cc-number"></p>\n'
            + '<p>Expires <input name="ExpirationMonth" size="2"> / <input name="ExpirationYear" size="4"></p>\n'
            + ('<p>CVV <input name="CVV" size="4"></p>\n' if cvv else "")
            + '<p><input type="submit" name="Submit" value="Submit"> <input type="submit" name="Cancel" value="Cancel"></p>\n'
            + "</form></body></html>\n")


def with_query(url, fields):
    return url + ("&" if "?" in url else "?") + urlencode(fields)


class Element:
    """Worldpay Element Express: transaction, services (vault) and reporting APIs and the hosted payments page."""

    def __init__(self, store):
        self.store = store

    def call(self, api, name, f):
        merchant = f.get("Credentials.AccountID", "")
        if not merchant or not f.get("Credentials.AccountToken"):
            return {"ExpressResponseCode": "101", "ExpressResponseMessage": "Credentials are missing", "Transaction.TransactionID": ""}
        try:
            reply = getattr(self, api + "_" + name)(merchant, f)
            return dict(reply, ExpressResponseCode="0", ExpressResponseMessage=reply.pop("Message", "Approved"))
        except Refused as e:
            return {"ExpressResponseCode": "20", "ExpressResponseMessage": str(e), "Transaction.TransactionID": ""}

    # transaction API
    def transaction_TransactionSetup(self, merchant, f):
        method = f.get("TransactionSetup.TransactionSetupMethod")
        amount = money(f.get("Transaction.TransactionAmount")) if method == "GetTransactionID" else None
        setup = dict(id=str(uuid.uuid4()).upper(), merchant=merchant, method=method, amount=amount,
                     cvv=f.get("TransactionSetup.CVVRequired") == "Enabled", returnURL=f.get("TransactionSetup.ReturnURL", ""),
                     holder=f.get("Address.BillingName", ""), reference=f.get("PaymentAccount.PaymentAccountReferenceNumber", ""),
                     address=address(f), used=False, validation=uuid.uuid4().hex[:16].upper())
        self.store.data["setups"][setup["id"]] = setup
        return {"Message": "Success", "TransactionSetup.TransactionSetupID": setup["id"],
                "TransactionSetup.ValidationCode": setup["validation"], "Transaction.TransactionID": ""}

    def sale(self, merchant, f, kind, kinds, status):
        a = self.store.account(merchant, f.get("PaymentAccount.PaymentAccountID"), kinds)
        t = self.store.add_transaction(merchant, kind, a, money(f.get("Transaction.TransactionAmount")), status,
                                       ticket=f.get("Transaction.TicketNumber", ""), ref=f.get("Transaction.ReferenceNumber", ""))
        return {"Transaction.TransactionID": t["id"], "Transaction.ApprovalNumber": t["approval"]}

    def transaction_CreditCardSale(self, merchant, f):
        return self.sale(merchant, f, "CreditCardSale", ["card"], "Approved")

    def transaction_CreditCardAuthorization(self, merchant, f):
        return self.sale(merchant, f, "CreditCardAuthorization", ["card"], "Authorized")

    def transaction_CreditCardCredit(self, merchant, f):
        return self.sale(merchant, f, "CreditCardCredit", ["card"], "Approved")

    def transaction_CheckSale(self, merchant, f):
        return self.sale(merchant, f, "CheckSale", ["checking", "savings"], "Pending")

    def follow(self, merchant, f, kind, types, statuses, parent_status=None, amount=True):
        """A transaction on an earlier one (by its TransactionID): completion, return, void."""
        p = self.store.transaction(merchant, "id", f.get("Transaction.TransactionID"), types, statuses)
        value = money(f.get("Transaction.TransactionAmount")) if amount else p["amount"]
        if value > p["amount"] - p.get("returned", 0):
            raise Refused("Amount is more than the transaction %s left" % p["id"])
        t = self.store.add_transaction(merchant, kind, p["account"], value, "Approved", parent=p["id"])
        p["returned"] = p.get("returned", 0) + (value if kind.endswith("Return") else 0)
        p["status"] = parent_status or p["status"]
        return {"Transaction.TransactionID": t["id"], "Transaction.ApprovalNumber": t["approval"]}

    def transaction_CreditCardAuthorizationCompletion(self, merchant, f):
        return self.follow(merchant, f, "CreditCardAuthorizationCompletion", ["CreditCardAuthorization"], ["Authorized"], "Completed")

    def transaction_CreditCardReturn(self, merchant, f):
        return self.follow(merchant, f, "CreditCardReturn", ["CreditCardSale", "CreditCardAuthorizationCompletion"], ["Approved"])

    def transaction_CheckReturn(self, merchant, f):
        return self.follow(merchant, f, "CheckReturn", ["CheckSale"], ["Pending", "Approved"])

    def transaction_CheckVoid(self, merchant, f):
        return self.follow(merchant, f, "CheckVoid", ["CheckSale"], ["Pending"], "Voided", amount=False)

    def reversal(self, merchant, f, kind, types):
        """Undoes a transaction that the caller has no answer for: by its id, else the last one with its reference."""
        found = [t for t in self.store.data["transactions"].values() if t["merchant"] == merchant and t["type"] in types
                 and (t["id"] == f.get("Transaction.TransactionID") or t.get("ref") == f.get("Transaction.ReferenceNumber"))]
        if not found:
            raise Refused("No transaction to reverse")
        found[-1]["status"] = "Reversed"
        return {"Transaction.TransactionID": found[-1]["id"]}

    def transaction_CreditCardReversal(self, merchant, f):
        return self.reversal(merchant, f, "CreditCardReversal", ["CreditCardSale", "CreditCardAuthorization"])

    def transaction_CheckReversal(self, merchant, f):
        return self.reversal(merchant, f, "CheckReversal", ["CheckSale"])

    # services (vault) API
    def services_PaymentAccountCreate(self, merchant, f):
        kind = {"Checking": "checking", "Savings": "savings"}.get(f.get("PaymentAccount.PaymentAccountType"))
        if not kind:
            raise Refused("Cards are added on the hosted payments page")
        bank = bank_account(f.get("DemandDepositAccount.AccountNumber", ""), f.get("DemandDepositAccount.RoutingNumber", ""))
        a = self.store.add_account(merchant, kind, holder=f.get("Address.BillingName", ""), address=address(f),
                                   reference=f.get("PaymentAccount.PaymentAccountReferenceNumber", ""), **bank)
        return {"PaymentAccount.PaymentAccountID": a["id"], "ServicesID": self.store.next_id()}

    def services_PaymentAccountUpdate(self, merchant, f):
        kind = {"Checking": "checking", "Savings": "savings", "CreditDebitCard": "card"}[f.get("PaymentAccount.PaymentAccountType")]
        a = self.store.account(merchant, f.get("PaymentAccount.PaymentAccountID"), ["card"] if kind == "card" else ["checking", "savings"])
        if f.get("Card.ExpirationMonth") or f.get("Card.ExpirationYear"):
            a["month"], a["year"] = expiry(f.get("Card.ExpirationMonth", ""), f.get("Card.ExpirationYear", ""))
        if f.get("DemandDepositAccount.AccountNumber"):
            a.update(bank_account(f["DemandDepositAccount.AccountNumber"], f.get("DemandDepositAccount.RoutingNumber") or a["routing"]))
        a["kind"] = kind
        a["holder"] = f.get("Card.CardholderName") or f.get("Address.BillingName") or a["holder"]
        a["address"] = address(f)
        a["reference"] = f.get("PaymentAccount.PaymentAccountReferenceNumber", a.get("reference", ""))
        return {"ServicesID": self.store.next_id()}

    def services_PaymentAccountDelete(self, merchant, f):
        a = self.store.account(merchant, f.get("PaymentAccount.PaymentAccountID"))
        del self.store.data["accounts"][a["id"]]
        return {"ServicesID": self.store.next_id()}

    def services_PaymentAccountQuery(self, merchant, f):
        a = self.store.account(merchant, f.get("PaymentAccountParameters.PaymentAccountID"))
        item = dict(PaymentAccountID=a["id"], PaymentAccountType={"card": "0", "checking": "1", "savings": "2"}[a["kind"]],
                    PaymentAccountReferenceNumber=a.get("reference", ""), PaymentBrand=a.get("brand", ""),
                    TruncatedCardNumber="x" * 12 + a["last4"], ExpirationMonth="%02d" % a.get("month", 0),
                    ExpirationYear="%02d" % (a.get("year", 0) % 100), BillingName=a.get("holder", ""))
        return {"Message": "Success", "ServicesID": self.store.next_id(), "QueryData": items([item])}

    # reporting API
    def reporting_TransactionQuery(self, merchant, f):
        begin, end = f.get("Parameters.TransactionDateTimeBegin"), f.get("Parameters.TransactionDateTimeEnd")
        found = [t for t in self.store.data["transactions"].values() if t["merchant"] == merchant
                 and t["id"] == f.get("Parameters.TransactionID")
                 and (not begin or begin[:19] <= t["time"]) and (not end or t["time"] <= end[:19])]
        if not found:
            raise Refused("No transactions found")
        rows = [dict(TransactionID=t["id"], TransactionType=t["type"], TransactionStatus=t["status"], ApprovalNumber=t["approval"],
                     TransactionAmount="%.2f" % t["amount"], ApprovedAmount="%.2f" % t["amount"], TransactionDateTime=t["time"], CardLogo=t["account"]["brand"],
                     CardType={"card": "Credit"}.get(t["account"]["kind"], t["account"]["kind"].title()),
                     CardNumberMasked="x" * 12 + t["account"]["last4"], ExpirationMonth="%02d" % (t["account"]["month"] or 0),
                     ExpirationYear="%02d" % ((t["account"]["year"] or 0) % 100)) for t in found]
        return {"Message": "Success", "ReportingID": self.store.next_id(), "ReportingData": items(rows)}

    # hosted payments page
    def hosted(self, form):
        setup = self.store.data["setups"].get(form.get("TransactionSetupID", ""))
        if setup is None or setup["used"]:
            return 404, "The transaction set-up is unknown or used", None
        page = lambda error="": card_page("/element/hosted", {"TransactionSetupID": setup["id"]}, setup["holder"], setup["amount"], setup["cvv"], error)
        if "CardNumber" not in form and "Cancel" not in form:
            return 200, page(), None
        back = {"HostedPaymentStatus": "Cancelled", "TransactionSetupID": setup["id"]}
        if "Cancel" not in form:
            try:
                card = card_from_form(form)
                if setup["cvv"] and not (form.get("CVV", "").isdigit() and len(form["CVV"]) in (3, 4)):
                    raise Refused("The CVV is not valid")
            except Refused as e:
                return 200, page(str(e)), None
            back.update(HostedPaymentStatus="Complete", ExpressResponseCode="0", ExpressResponseMessage="Approved",
                        LastFour=card["last4"], ValidationCode=setup["validation"])
            if setup["method"] == "CreateAccount":
                a = self.store.add_account(setup["merchant"], "card", address=setup["address"], reference=setup["reference"], **card)
                back["PaymentAccountID"] = a["id"]
            else:
                t = self.store.add_transaction(setup["merchant"], "CreditCardAuthorization", dict(card, kind="card"), setup["amount"], "Authorized")
                back.update(TransactionID=t["id"], ApprovalNumber=t["approval"], ApprovedAmount="%.2f" % t["amount"])
        setup["used"] = True
        return 303, "", with_query(setup["returnURL"], back)


def address(f):
    return {k: f.get("Address.Billing" + k, "") for k in ("Address1", "Address2", "City", "State", "Zipcode", "Phone")}


def items(rows):
    root = ET.Element("Items")
    for row in rows:
        item = ET.SubElement(root, "Item")
        for k, v in row.items():
            ET.SubElement(item, k).text = v
    return ET.tostring(root, encoding="unicode")


class Sage:
    """Sage (NET1): the vault and transaction web services, reporting, and Sage Exchange (hosted page and XML)."""

    def __init__(self, store):
        self.store = store

    def call(self, name, f):
        merchant = f.get("merchantId", "")
        try:
            if not merchant or not f.get("merchantKey"):
                raise Refused("Merchant credentials are missing")
            return getattr(self, name)(merchant, f)
        except Refused as e:
            if name.startswith("VIEW_"):
                return {}
            if name in ("DELETE_DATA", "UPDATE_CREDIT_CARD_EXPIRATION_DATE", "INSERT_VIRTUAL_CHECK_DATA"):
                return {"SUCCESS": "false", "MESSAGE": str(e), "GUID": ""}
            return {"APPROVAL_INDICATOR": "E", "CODE": "900000", "MESSAGE": str(e), "REFERENCE": "", "ORDER_NUMBER": ""}

    # vault
    def DELETE_DATA(self, merchant, f):
        a = self.store.account(merchant, f.get("guid"))
        del self.store.data["accounts"][a["id"]]
        return {"SUCCESS": "true", "MESSAGE": "DELETED"}

    def UPDATE_CREDIT_CARD_EXPIRATION_DATE(self, merchant, f):
        a = self.store.account(merchant, f.get("guid"), ["card"])
        mmyy = f.get("expirationDate", "")
        a["month"], a["year"] = expiry(mmyy[:2], mmyy[2:])
        return {"SUCCESS": "true", "MESSAGE": "UPDATED"}

    def INSERT_VIRTUAL_CHECK_DATA(self, merchant, f):
        kind = {"DDA": "checking", "SAV": "savings"}.get(f.get("accountType"))
        if not kind:
            raise Refused("Account type must be DDA or SAV")
        a = self.store.add_account(merchant, kind, **bank_account(f.get("accountNumber", ""), f.get("routingNumber", "")))
        return {"SUCCESS": "true", "MESSAGE": "INSERTED", "GUID": a["id"]}

    # transactions on a vaulted account
    def on_account(self, merchant, f, kind, kinds, status):
        a = self.store.account(merchant, f.get("guid"), kinds)
        t = self.store.add_transaction(merchant, kind, a, money(f.get("amount")), status, order=self.store.next_id())
        return {"APPROVAL_INDICATOR": "A", "CODE": t["approval"], "MESSAGE": "APPROVED", "REFERENCE": t["reference"], "ORDER_NUMBER": t["order"]}

    def VAULT_BANKCARD_SALE(self, merchant, f):
        return self.on_account(merchant, f, "BankcardSale", ["card"], "Approved")

    def VAULT_BANKCARD_AUTHONLY(self, merchant, f):
        return self.on_account(merchant, f, "BankcardAuthorization", ["card"], "Authorized")

    def VAULT_BANKCARD_CREDIT(self, merchant, f):
        return self.on_account(merchant, f, "BankcardCredit", ["card"], "Approved")

    def on_check(self, merchant, f, kind):
        if not f.get("originatorId") or not f.get("ein"):
            raise Refused("The originator ID and the EIN are missing")
        return self.on_account(merchant, f, kind, ["checking", "savings"], "Approved")

    def VIRTUAL_CHECK_CCD_SALE(self, merchant, f):
        return self.on_check(merchant, f, "CheckSale")

    def VIRTUAL_CHECK_CCD_CREDIT(self, merchant, f):
        return self.on_check(merchant, f, "CheckCredit")

    # transactions on an earlier one (by its reference)
    def by_reference(self, merchant, f, kind, types, statuses, parent_status=None):
        p = self.store.transaction(merchant, "reference", f.get("reference"), types, statuses)
        value = money(f["amount"]) if "amount" in f else p["amount"]
        if value > p["amount"]:
            raise Refused("Amount is more than the transaction %s" % p["reference"])
        t = self.store.add_transaction(merchant, kind, p["account"], value, "Approved", parent=p["id"], order=self.store.next_id())
        p["status"] = parent_status or p["status"]
        return {"APPROVAL_INDICATOR": "A", "CODE": t["approval"], "MESSAGE": "APPROVED", "REFERENCE": t["reference"], "ORDER_NUMBER": t["order"]}

    def BANKCARD_PRIOR_AUTH_SALE(self, merchant, f):
        return self.by_reference(merchant, f, "BankcardPriorAuthSale", ["BankcardAuthorization", "HostedAuthorization"], ["Authorized"], "Completed")

    def BANKCARD_CREDIT(self, merchant, f):
        return self.by_reference(merchant, f, "BankcardCredit", ["BankcardSale", "BankcardPriorAuthSale", "HostedSale"], ["Approved"])

    def BANKCARD_VOID(self, merchant, f):
        return self.by_reference(merchant, f, "BankcardVoid", ["BankcardSale", "BankcardPriorAuthSale", "BankcardAuthorization", "BankcardCredit", "HostedSale", "HostedAuthorization"],
                                 ["Approved", "Authorized"], "Voided")

    def VIRTUAL_CHECK_CREDIT_BY_REFERENCE(self, merchant, f):
        return self.by_reference(merchant, f, "CheckCredit", ["CheckSale"], ["Approved"])

    def VIRTUAL_CHECK_VOID(self, merchant, f):
        return self.by_reference(merchant, f, "CheckVoid", ["CheckSale", "CheckCredit"], ["Approved"], "Voided")

    # reporting: status_code 1 = still in the open batch (every transaction that was not voided)
    def detail(self, merchant, f, kinds):
        t = self.store.transaction(merchant, "reference", f.get("reference"), [t for t in self.types() if t.startswith(kinds)])
        return {"reference": t["reference"], "status_code": "2" if t["status"] == "Voided" else "1", "amount": "%.2f" % t["amount"]}

    def types(self):
        return {t["type"] for t in self.store.data["transactions"].values()}

    def VIEW_BANKCARD_TRANSACTION_DETAIL(self, merchant, f):
        return self.detail(merchant, f, ("Bankcard", "Hosted"))

    def VIEW_VIRTUAL_CHECK_TRANSACTION_DETAIL(self, merchant, f):
        return self.detail(merchant, f, "Check")

    # Sage Exchange
    def hosted(self, form):
        """The browser's form post (with redirect_url) gets the card page; an XML request gets a Response_v1."""
        try:
            request = ET.fromstring(form.get("request", ""))
        except ET.ParseError:
            return 400, "The request is not a Request_v1 document", None
        if "redirect_url" not in form:
            return 200, self.exchange(request), None
        payment = request.find("Payments/PaymentType")
        amount = money(payment.findtext("TransactionBase/Amount")) if payment is not None else None
        holder = " ".join(filter(None, [(payment.findtext("Customer/Name/" + n) or "") if payment is not None else "" for n in ("FirstName", "MI", "LastName")]))
        hidden = {k: form[k] for k in ("request", "redirect_url", "consumer_initiated") if k in form}
        if "CardNumber" not in form and "Cancel" not in form:
            return 200, card_page("/sage/hosted", hidden, form.get("CardholderName", holder), amount, payment is not None), None
        if "Cancel" not in form:
            try:
                card = card_from_form(form)
                merchant = (payment if payment is not None else request.find("VaultOperation")).findtext("Merchant/MerchantID")
                if not merchant:
                    raise Refused("Merchant credentials are missing")
                if payment is not None:
                    base = payment.find("TransactionBase")
                    kind = "HostedAuthorization" if base.findtext("TransactionType") == "12" else "HostedSale"
                    self.store.add_transaction(merchant, kind, dict(card, kind="card"), amount,
                                               "Authorized" if kind == "HostedAuthorization" else "Approved",
                                               guid=base.findtext("TransactionID"), ref=base.findtext("Reference1") or "")
                else:
                    a = self.store.add_account(merchant, "card", **card)
                    self.store.data["vault_ops"][request.findtext("VaultOperation/VaultID")] = a["id"]
            except Refused as e:
                return 200, card_page("/sage/hosted", hidden, form.get("CardholderName", holder), amount, payment is not None, str(e)), None
        return 303, "", form["redirect_url"]

    def exchange(self, request):
        root = ET.Element("Response_v1")
        status = request.find("VaultStatusQuery")
        if status is not None:
            self.vault_answer(ET.SubElement(root, "VaultStatusQueryResponse"), status.findtext("Merchant/MerchantID"),
                              self.store.data["vault_ops"].get(status.findtext("VaultID") or ""), True)
        operation = request.find("VaultOperation")
        if operation is not None and operation.findtext("VaultStorage/Service") == "RETRIEVE":
            self.vault_answer(ET.SubElement(root, "VaultResponse"), operation.findtext("Merchant/MerchantID"),
                              operation.findtext("VaultStorage/GUID"), False)
        queries = request.findall("TransactionStatusQueries/TransactionStatusQueryType")
        if queries:
            answers = ET.SubElement(root, "TransactionStatusQueryResponses")
            for q in queries:
                answer = ET.SubElement(answers, "TransactionStatusQueryResponseType")
                try:
                    t = self.store.transaction(q.findtext("Merchant/MerchantID"), "guid", q.findtext("TransactionID"), self.types())
                    response(answer, "A", "0", "APPROVED")
                    sub(ET.SubElement(answer, "TransactionResponse"), AuthCode=t["approval"], VANReference=t["reference"],
                        TransactionID=t["guid"], Last4=t["account"]["last4"], Amount="%.2f" % t["amount"],
                        PaymentTypeID=sage_type(t["account"]), PaymentDescription=t["account"]["brand"])
                except Refused as e:
                    response(answer, "E", "900000", str(e))
        return ET.tostring(root, encoding="unicode").encode("ascii", "xmlcharrefreplace")

    def vault_answer(self, node, merchant, account_id, nested):
        try:
            a = self.store.account(merchant, account_id)
            response(node, "A", "0", "APPROVED")
            sub(ET.SubElement(node, "VaultResponse") if nested else node, GUID=a["id"], Last4=a["last4"],
                ExpirationDate="%02d%02d" % (a.get("month", 0), a.get("year", 0) % 100), PaymentTypeID=sage_type(a),
                PaymentDescription=a.get("brand", a["kind"]))
        except Refused as e:
            response(node, "E", "900000", str(e))


def sage_type(a):
    return SAGE_TYPES.get(a["kind"]) or next((b[2] for b in BRANDS if b[1] == a["brand"]), "O")


def response(node, indicator, code, message):
    sub(ET.SubElement(node, "Response"), ResponseIndicator=indicator, ResponseCode=code, ResponseMessage=message)


def sub(node, **fields):
    for k, v in fields.items():
        ET.SubElement(node, k).text = v


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer({k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        self.answer({k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()})

    def answer(self, form):
        store = self.server.store
        parts = urlparse(self.path).path.strip("/").split("/")
        try:
            if parts == ["element", "hosted"]:
                status, body, location = Element(store).hosted(form)
            elif parts == ["sage", "hosted"]:
                status, body, location = Sage(store).hosted(form)
            elif len(parts) == 3 and parts[0] == "element" and parts[1] in ("transaction", "services", "reporting"):
                status, body, location = 200, urlencode(Element(store).call(parts[1], parts[2], form)), None
            elif len(parts) == 3 and parts[0] == "sage" and hasattr(Sage, parts[2]) and parts[2].isupper():
                status, body, location = 200, urlencode(Sage(store).call(parts[2], form)), None
            else:
                status, body, location = 404, "Not found", None
            store.save()
        except Exception as e:  # a request that makes no sense here: say so
            store.__init__(os.path.dirname(store.path))
            status, body, location = 400, "%s: %s" % (type(e).__name__, e), None
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml" if isinstance(body, bytes) else "text/html; charset=utf-8")
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


def main():
    command, folder = sys.argv[1], os.path.abspath(sys.argv[2])
    host, port = settings()
    pid_file = os.path.join(folder, "payments.pid")
    if command == "serve":
        server = HTTPServer((host, port), Handler)
        server.store = Store(folder)
        server.serve_forever()
    elif command == "start":
        os.makedirs(folder, exist_ok=True)
        with socket.socket() as s:
            if s.connect_ex((host, port)) == 0:
                sys.exit("port %d on %s is in use" % (port, host))
        log = open(os.path.join(folder, "payments.log"), "a")
        p = subprocess.Popen([sys.executable, os.path.abspath(__file__), "serve", folder], stdout=log, stderr=log, start_new_session=True)
        open(pid_file, "w").write(str(p.pid))
        for _ in range(100):
            with socket.socket() as s:
                if s.connect_ex((host, port)) == 0:
                    return
            if p.poll() is not None:
                break
            time.sleep(0.1)
        sys.exit("payments.py did not start; see %s" % log.name)
    elif command == "stop" and os.path.exists(pid_file):
        try:
            os.kill(int(open(pid_file).read()), signal.SIGTERM)
        except ProcessLookupError:
            pass
        os.remove(pid_file)


if __name__ == "__main__":
    main()
