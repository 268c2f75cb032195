# Stand-in for the Hybrid web service (the maker's SOAP server, HybridTools.asmx) that DorriRia calls.
# Usage: python3 hybrid_service.py [port=8085] [record folder=/tmp/dorriria/hybrid]
# Answers SOAP 1.1 document/literal calls fnCheckStatus, fnExecuteCommand (UPLOAD_GWA_LOG) and fnSendEmail;
# every call is recorded as <time>_<operation>.json holding its parameters; other operations get a SOAP fault.
import json, os, sys, time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

NS = "https://hybrid.service.example/"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8085
FOLDER = sys.argv[2] if len(sys.argv) > 2 else "/tmp/dorriria/hybrid"


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s'
            '</soap:Body></soap:Envelope>' % (SOAP, body))


def answer(op, params):
    if op == "fnCheckStatus":
        result = "true"
    elif op == "fnSendEmail":
        result = "true"
    elif op == "fnExecuteCommand" and params.get("strCommand") == "UPLOAD_GWA_LOG":
        result = escape("<response><result>true</result><message>Entry uploaded</message><data></data></response>")
    elif op == "fnExecuteCommand":
        result = escape("<response><result>false</result><message>Unknown command</message><data></data></response>")
    else:
        return None
    return '<{0}Response xmlns="{1}"><{0}Result>{2}</{0}Result></{0}Response>'.format(op, NS, result)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        op = self.headers.get("SOAPAction", "").strip('"')
        op = op[len(NS):] if op.startswith(NS) else op
        try:
            wrapper = ET.fromstring(data).find("{%s}Body" % SOAP)[0]
            params = {child.tag.split("}")[-1]: child.text or "" for child in wrapper}
        except (ET.ParseError, TypeError, IndexError):
            params = {}
        os.makedirs(FOLDER, exist_ok=True)
        name = "%s_%s.json" % (time.strftime("%Y%m%d%H%M%S") + "%06d" % (time.time() % 1 * 1e6), op or "unknown")
        with open(os.path.join(FOLDER, name), "w") as f:
            json.dump(params, f)
        body = answer(op, params)
        status = 200
        if body is None:
            status = 500
            body = ('<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Operation %s is not served by this '
                    'stand-in</faultstring></soap:Fault>' % escape(op))
        out = envelope(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
