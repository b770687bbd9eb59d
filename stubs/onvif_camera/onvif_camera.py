#!/usr/bin/env python3
"""Stands in for an ONVIF IP camera on 127.0.0.1. It answers a WS-Discovery Probe (UDP,
DISCOVERY_PORT) with a ProbeMatch that points at its device service, and serves the SOAP calls
a client makes to read it: GetCapabilities (no login), GetProfiles, GetStreamUri,
GetSnapshotUri and the PTZ service of ptz.py (WS-Security UsernameToken with password digest,
checked against USER/PASS). Two profiles: "main" (1920x1080 H264 + AAC, with PTZ) and "sub" (640x360 H264).
Usage: onvif_camera.py HTTP_PORT DISCOVERY_PORT USER PASS [NAME]"""
import base64, hashlib, socket, sys, threading, uuid
import xml.etree.ElementTree as ET
import ptz
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HTTP_PORT, DISC_PORT, USER, PASS = int(sys.argv[1]), int(sys.argv[2]), sys.argv[3], sys.argv[4]
NAME = sys.argv[5] if len(sys.argv) > 5 else "StubCam"
HOST = "127.0.0.1"
BASE = f"http://{HOST}:{HTTP_PORT}"
ENDPOINT = f"urn:uuid:{uuid.uuid5(uuid.NAMESPACE_URL, BASE)}"
NS = {"s": "http://www.w3.org/2003/05/soap-envelope",
      "wsse": "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
      "wsu": "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd",
      "a": "http://schemas.xmlsoap.org/ws/2004/08/addressing",
      "d": "http://schemas.xmlsoap.org/ws/2005/04/discovery"}
TT = "http://www.onvif.org/ver10/schema"
PROFILES = [("main", "MainStream", 1920, 1080, 25, True), ("sub", "SubStream", 640, 360, 15, False)]


def envelope(body):
    return (f'<?xml version="1.0" encoding="UTF-8"?><s:Envelope xmlns:s="{NS["s"]}" xmlns:tt="{TT}" '
            'xmlns:tds="http://www.onvif.org/ver10/device/wsdl" xmlns:trt="http://www.onvif.org/ver10/media/wsdl">'
            f'<s:Body>{body}</s:Body></s:Envelope>')


def fault(reason):
    return envelope('<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>ter:NotAuthorized</s:Value>'
                    f'</s:Subcode></s:Code><s:Reason><s:Text xml:lang="en">{reason}</s:Text></s:Reason></s:Fault>')


def authorized(root):
    token = root.find("s:Header/wsse:Security/wsse:UsernameToken", NS)
    if token is None:
        return False
    user = token.findtext("wsse:Username", "", NS)
    digest = token.findtext("wsse:Password", "", NS)
    nonce = base64.b64decode(token.findtext("wsse:Nonce", "", NS))
    created = token.findtext("wsu:Created", "", NS)
    expected = base64.b64encode(hashlib.sha1(nonce + (created + PASS).encode()).digest()).decode()
    return user == USER and digest == expected


def profile_xml(token, name, w, h, fps, ptz):
    x = (f'<trt:Profiles token="{token}" fixed="true"><tt:Name>{name}</tt:Name>'
         f'<tt:VideoEncoderConfiguration token="venc_{token}"><tt:Name>venc_{token}</tt:Name><tt:Encoding>H264</tt:Encoding>'
         f'<tt:Resolution><tt:Width>{w}</tt:Width><tt:Height>{h}</tt:Height></tt:Resolution>'
         f'<tt:RateControl><tt:FrameRateLimit>{fps}</tt:FrameRateLimit></tt:RateControl></tt:VideoEncoderConfiguration>')
    if ptz:
        x += ('<tt:AudioEncoderConfiguration token="aenc"><tt:Name>aenc</tt:Name><tt:Encoding>AAC</tt:Encoding></tt:AudioEncoderConfiguration>'
              '<tt:PTZConfiguration token="ptz0"><tt:Name>ptz0</tt:Name>'
              '<tt:DefaultPTZSpeed><tt:PanTilt x="0.5" y="0.5"/><tt:Zoom x="0.3"/></tt:DefaultPTZSpeed>'
              '<tt:PanTiltLimits><tt:Range><tt:XRange><tt:Min>-1</tt:Min><tt:Max>1</tt:Max></tt:XRange>'
              '<tt:YRange><tt:Min>-1</tt:Min><tt:Max>1</tt:Max></tt:YRange></tt:Range></tt:PanTiltLimits>'
              '<tt:ZoomLimits><tt:Range><tt:XRange><tt:Min>0</tt:Min><tt:Max>1</tt:Max></tt:XRange></tt:Range></tt:ZoomLimits>'
              '</tt:PTZConfiguration>')
    return x + '</trt:Profiles>'


class Handler(BaseHTTPRequestHandler):
    def send(self, status, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/soap+xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            root = ET.fromstring(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            call = root.find("s:Body", NS)[0]
        except (ET.ParseError, IndexError, TypeError):
            return self.send(400, fault("Malformed request"))
        op = call.tag.split("}")[-1]
        if op == "GetCapabilities":
            return self.send(200, envelope(
                f'<tds:GetCapabilitiesResponse><tds:Capabilities><tt:Device><tt:XAddr>{BASE}/onvif/device_service</tt:XAddr></tt:Device>'
                f'<tt:Media><tt:XAddr>{BASE}/onvif/media_service</tt:XAddr></tt:Media>'
                f'<tt:PTZ><tt:XAddr>{BASE}/onvif/ptz_service</tt:XAddr></tt:PTZ></tds:Capabilities></tds:GetCapabilitiesResponse>'))
        if not authorized(root):
            return self.send(400, fault("Sender not authorized"))
        if op in ptz.OPS and (body := ptz.handle(op, call)) is not None:
            return self.send(200, envelope(body))
        token = call.findtext("{http://www.onvif.org/ver10/media/wsdl}ProfileToken", "")
        if op == "GetProfiles":
            return self.send(200, envelope("<trt:GetProfilesResponse>" + "".join(profile_xml(*p) for p in PROFILES) + "</trt:GetProfilesResponse>"))
        if op in ("GetStreamUri", "GetSnapshotUri") and token in [p[0] for p in PROFILES]:
            uri = f"rtsp://{HOST}:8554/{token}" if op == "GetStreamUri" else f"{BASE}/snapshot/{token}.jpg"
            return self.send(200, envelope(f"<trt:{op}Response><trt:MediaUri><tt:Uri>{uri}</tt:Uri></trt:MediaUri></trt:{op}Response>"))
        self.send(400, fault(f"Unsupported: {op} {token}"))


def discovery():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((HOST, DISC_PORT))
    while True:
        data, peer = sock.recvfrom(65535)
        try:
            root = ET.fromstring(data)
        except ET.ParseError:
            continue
        msg_id = root.findtext("s:Header/a:MessageID", None, NS)
        if root.find("s:Body/d:Probe", NS) is None or not msg_id:
            continue
        reply = (f'<?xml version="1.0" encoding="UTF-8"?><s:Envelope xmlns:s="{NS["s"]}" xmlns:a="{NS["a"]}" xmlns:d="{NS["d"]}" '
                 'xmlns:dn="http://www.onvif.org/ver10/network/wsdl"><s:Header>'
                 f'<a:MessageID>urn:uuid:{uuid.uuid4()}</a:MessageID><a:RelatesTo>{msg_id}</a:RelatesTo>'
                 '<a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</a:Action></s:Header><s:Body>'
                 f'<d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>{ENDPOINT}</a:Address></a:EndpointReference>'
                 '<d:Types>dn:NetworkVideoTransmitter</d:Types>'
                 f'<d:Scopes>onvif://www.onvif.org/name/{NAME} onvif://www.onvif.org/hardware/StubModel</d:Scopes>'
                 f'<d:XAddrs>{BASE}/onvif/device_service</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion>'
                 '</d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>')
        sock.sendto(reply.encode(), peer)


threading.Thread(target=discovery, daemon=True).start()
ThreadingHTTPServer((HOST, HTTP_PORT), Handler).serve_forever()
