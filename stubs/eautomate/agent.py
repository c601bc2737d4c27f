#!/usr/bin/env python3
"""Stand-in for e-automate's e-agent running its task AutoTask.clsSendeInfoRequestedInvoices.

When that task is enabled (VWTasks), it e-mails each invoice copy that the portal queued (WebInvoiceEmailRequests,
einfo_Account_InvoiceSendEmail) as a plain-text invoice to the address asked for, through the SMTP server of the
e-info settings (registry Config\\e-info: EMailServerName, EMailServerPort, ReturnAddressEmail), and marks it sent.
It looks every second, reading the database of db.conf with psql.

usage: agent.py start|stop|serve <folder>
"""
import glob, os, signal, smtplib, subprocess, sys, time
from email.message import EmailMessage

HERE = os.path.dirname(os.path.abspath(__file__))
CONF = dict(l.strip().split("=", 1) for l in open(os.path.join(HERE, "db.conf")) if "=" in l and not l.startswith("#"))
PSQL = sorted(glob.glob("/usr/lib/postgresql/*/bin/psql"))[-1]


def query(sql):
    """The rows (tab-separated fields) the statements give, on the company catalog."""
    out = subprocess.run([PSQL, "-h", CONF["DB_HOST"], "-p", CONF["DB_PORT"], "-U", CONF["DB_USER"], "-d", CONF["DB_NAME"],
                          "-qAtX", "-F", "\t", "-v", "ON_ERROR_STOP=1", "-c", "SET search_path TO " + CONF["DB_COMPANY"].lower(), "-c", sql],
                         env=dict(os.environ, PGPASSWORD=CONF["DB_PASSWORD"]), capture_output=True, text=True)
    return [line.split("\t") for line in out.stdout.splitlines()] if out.returncode == 0 else []


def option(name):
    rows = query("SELECT rs_Value FROM Co_GetRegValue(0, 'Config\\e-info', '%s', NULL, NULL)" % name)
    return rows[0][0] if rows and rows[0] else ""


def send_requested_invoices():
    requests = query("SELECT r.RequestID, r.EmailAddress, i.InvoiceNumber, i.InvoiceDate, i.DueDate, COALESCE(i.PONumber, ''), "
                     "i.InvoiceTotal, i.Balance, c.CustomerName FROM WebInvoiceEmailRequests r "
                     "JOIN ARInvoices i ON i.InvoiceID = r.InvoiceID JOIN ARCustomers c ON c.CustomerID = i.CustomerID "
                     "WHERE r.SentDate IS NULL AND EXISTS (SELECT 1 FROM VWTasks WHERE TaskClass = "
                     "'AutoTask.clsSendeInfoRequestedInvoices' AND Enabled = 1) ORDER BY r.RequestID")
    for request_id, address, number, dated, due, po, total, balance, customer in requests:
        mail = EmailMessage()
        mail["From"] = option("ReturnAddressEmail") or "e-automate@localhost"
        mail["To"] = address
        mail["Subject"] = "Invoice %s" % number
        mail.set_content("%s\n\nInvoice %s of %s, PO %s\nDue %s\nTotal %.2f\nDue now %.2f\n"
                         % (customer, number, dated, po, due, float(total), float(balance)))
        with smtplib.SMTP(option("EMailServerName") or "127.0.0.1", int(option("EMailServerPort") or 25), timeout=10) as smtp:
            smtp.send_message(mail)
        query("UPDATE WebInvoiceEmailRequests SET SentDate = now() WHERE RequestID = %d" % int(request_id))


def main():
    command, folder = sys.argv[1], os.path.abspath(sys.argv[2])
    pid_file = os.path.join(folder, "agent.pid")
    if command == "serve":
        while True:
            try:
                send_requested_invoices()
            except (OSError, smtplib.SMTPException) as e:
                print("agent: %s" % e, flush=True)
            time.sleep(1)
    elif command == "start":
        os.makedirs(folder, exist_ok=True)
        log = open(os.path.join(folder, "agent.log"), "a")
        p = subprocess.Popen([sys.executable, os.path.abspath(__file__), "serve", folder], stdout=log, stderr=log, start_new_session=True)
        open(pid_file, "w").write(str(p.pid))
    elif command == "stop" and os.path.exists(pid_file):
        try:
            os.kill(int(open(pid_file).read()), signal.SIGTERM)
        except ProcessLookupError:
            pass
        os.remove(pid_file)


if __name__ == "__main__":
    main()
