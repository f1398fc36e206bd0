#!/usr/bin/env python3
"""Stand-in for the agent's two cloud servers: its bridge management server (AMS) and Cognito.

HTTPS on localhost with a self-signed certificate (made with openssl when missing). AMS: POST
/install, /config and /uninstall. Cognito: POST / with X-Amz-Target InitiateAuth
(USER_PASSWORD_AUTH, REFRESH_TOKEN) or ChangePassword, and POST /oauth2/token. Registration
codes, agent names, proxy and bridges come from a JSON data file, read again on every request;
its tokenLifetime (seconds), refuseOAuth and refuseRefreshToken let refreshes be seen.

    python3 stubs/cloud.py [--port 8443] [--data stubs/cloud.json] [--cert F --key F]
"""
import argparse
import base64
import hashlib
import hmac
import json
import os
import secrets
import ssl
import subprocess
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
LOCK = threading.Lock()
AGENTS = {}   # agent id -> registration code and username
USERS = {}    # username -> password, clientId, clientSecret, agent id
TOKENS = {}   # token -> kind, username, expiry


def secret_hash(user, username):
    digest = hmac.new(user["clientSecret"].encode(), (username + user["clientId"]).encode(), hashlib.sha256)
    return base64.b64encode(digest.digest()).decode()


class Refused(Exception):
    def __init__(self, status, body):
        super().__init__(body)
        self.status, self.body = status, body


def cognito_error(kind, message):
    return Refused(400, {"__type": kind, "message": message})


class Handler(BaseHTTPRequestHandler):
    data_file = None

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode()
        with open(self.data_file) as f:
            self.data = json.load(f)
        try:
            with LOCK:
                if self.path.rstrip("/") in ("/install", "/config", "/uninstall"):
                    result = getattr(self, "ams_" + self.path.strip("/"))(json.loads(body or "{}"))
                elif self.path == "/oauth2/token":
                    result = self.oauth_token(urllib.parse.parse_qs(body))
                elif self.path == "/" and self.headers.get("X-Amz-Target", "").startswith("AWSCognitoIdentityProviderService."):
                    operation = self.headers["X-Amz-Target"].split(".", 1)[1]
                    handler = {"InitiateAuth": self.initiate_auth, "ChangePassword": self.change_password}.get(operation)
                    if handler is None:
                        raise cognito_error("InvalidActionException", operation + " is not served")
                    result = handler(json.loads(body))
                else:
                    raise Refused(404, {"message": "no such route"})
            self.answer(200, result)
        except Refused as refused:
            self.answer(refused.status, refused.body)

    def answer(self, status, body):
        content = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)

    def issue(self, username, refresh=True):
        lifetime = int(self.data.get("tokenLifetime", 3600))
        tokens = {"AccessToken": secrets.token_urlsafe(24), "IdToken": secrets.token_urlsafe(24)}
        TOKENS[tokens["AccessToken"]] = ("access", username, time.time() + lifetime)
        TOKENS[tokens["IdToken"]] = ("id", username, time.time() + lifetime)
        if refresh:
            tokens["RefreshToken"] = secrets.token_urlsafe(24)
            TOKENS[tokens["RefreshToken"]] = ("refresh", username, float("inf"))
        return dict(tokens, ExpiresIn=lifetime, TokenType="Bearer")

    def holder(self, token, kind):
        """The username that a current token of that kind belongs to, or None."""
        found = TOKENS.get(token or "")
        if found and found[0] == kind and found[2] > time.time() and found[1] in USERS:
            return found[1]
        return None

    def agent_of_id_token(self):
        username = self.holder(self.headers.get("Authorization"), "id")
        if username is None:
            raise Refused(401, {"message": "a current id token is required"})
        return USERS[username]["agentId"]

    def ams_install(self, request):
        code = request.get("registrationCode")
        registration = self.data["registrations"].get(code)
        if registration is None:
            raise Refused(404, {"message": "unknown registration code"})
        agent_id = secrets.token_hex(8)
        username = "agent-" + agent_id
        user = {"password": secrets.token_urlsafe(16), "clientId": secrets.token_hex(12),
                "clientSecret": secrets.token_urlsafe(32), "agentId": agent_id}
        USERS[username] = user
        AGENTS[agent_id] = {"code": code, "username": username}
        auth = {"region": self.data.get("region", "us-east-1"), "clientId": user["clientId"],
                "clientSecret": user["clientSecret"], "username": username,
                "initialPassword": user["password"], "domain": self.headers["Host"]}
        return {"id": agent_id, "name": registration["name"], "auth": auth}

    def ams_config(self, request):
        agent_id = self.agent_of_id_token()
        registration = self.data["registrations"].get(AGENTS[agent_id]["code"], {})
        return {"id": agent_id, "name": registration.get("name"), "proxy": registration.get("proxy"),
                "bridges": registration.get("bridges", [])}

    def ams_uninstall(self, request):
        agent_id = self.agent_of_id_token()
        del USERS[AGENTS.pop(agent_id)["username"]]
        return {}

    def initiate_auth(self, request):
        parameters = request.get("AuthParameters") or {}
        if request.get("AuthFlow") == "USER_PASSWORD_AUTH":
            username = parameters.get("USERNAME", "")
            refresh = True
        elif request.get("AuthFlow") == "REFRESH_TOKEN":
            username = self.holder(parameters.get("REFRESH_TOKEN"), "refresh")
            if username is None or self.data.get("refuseRefreshToken"):
                raise cognito_error("NotAuthorizedException", "Invalid Refresh Token")
            refresh = False
        else:
            raise cognito_error("InvalidParameterException", "unknown AuthFlow")
        user = USERS.get(username)
        if user is None:
            raise cognito_error("UserNotFoundException", "User does not exist.")
        if request.get("ClientId") != user["clientId"] or parameters.get("SECRET_HASH") != secret_hash(user, username):
            raise cognito_error("NotAuthorizedException", "Unable to verify secret hash for client")
        if refresh and parameters.get("PASSWORD") != user["password"]:
            raise cognito_error("NotAuthorizedException", "Incorrect username or password.")
        return {"AuthenticationResult": self.issue(username, refresh), "ChallengeParameters": {}}

    def change_password(self, request):
        username = self.holder(request.get("AccessToken"), "access")
        if username is None or request.get("PreviousPassword") != USERS[username]["password"]:
            raise cognito_error("NotAuthorizedException", "Incorrect username or password.")
        USERS[username]["password"] = request["ProposedPassword"]
        return {}

    def oauth_token(self, form):
        refresh_token = form.get("refresh_token", [""])[0]
        username = self.holder(refresh_token, "refresh")
        scheme, _, credentials = self.headers.get("Authorization", "").partition(" ")
        client_id, _, client_secret = base64.b64decode(credentials or "").decode().partition(":")
        user = USERS.get(username or "")
        if (self.data.get("refuseOAuth") or user is None or form.get("grant_type") != ["refresh_token"]
                or scheme != "Basic" or (client_id, client_secret) != (user["clientId"], user["clientSecret"])):
            raise Refused(400, {"error": "invalid_grant"})
        tokens = self.issue(username, refresh=False)
        return {"access_token": tokens["AccessToken"], "id_token": tokens["IdToken"],
                "token_type": "Bearer", "expires_in": tokens["ExpiresIn"]}


def main():
    parser = argparse.ArgumentParser(description="AMS and Cognito stand-in")
    parser.add_argument("--port", type=int, default=8443, help="0 picks a free port")
    parser.add_argument("--data", default=os.path.join(HERE, "cloud.json"))
    parser.add_argument("--cert", default=os.path.join(HERE, "cloud.pem"))
    parser.add_argument("--key", default=os.path.join(HERE, "cloud.key"))
    args = parser.parse_args()
    if not (os.path.exists(args.cert) and os.path.exists(args.key)):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", args.key, "-out", args.cert], check=True, capture_output=True)
    Handler.data_file = os.path.abspath(args.data)
    server = ThreadingHTTPServer(("localhost", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"listening on https://localhost:{server.server_address[1]}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
