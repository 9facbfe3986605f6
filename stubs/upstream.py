#!/usr/bin/env python3
"""Stand-in for the internet hosts that WeldeLor's Minecraft setup reaches: Mojang's version
metadata and client jar, the Adoptium API and its JRE zip, NeoForge's maven and GitHub's Ferium
release. An HTTP proxy on 127.0.0.1 that answers CONNECT for the hosts of
MinecraftSetupService.DownloadAsync's allow-list with TLS, under certificates from its own CA, and
serves small generated files; every checksum is computed from the bytes it serves. Anything else
answers 404.

usage: upstream.py <port> <certificate folder> <stand-in exe>
The stand-in exe (stubs/StandIns) becomes java.exe in the JRE zip and ferium.exe in the Ferium zip.
"""
import hashlib, http.server, io, json, os, re, socketserver, ssl, subprocess, sys, zipfile

HOSTS = ["piston-meta.mojang.com", "launcher.mojang.com", "piston-data.mojang.com", "api.adoptium.net",
         "github.com", "maven.neoforged.net", "packs.example"]
# NeoForge versions per Minecraft version; NeoForge drops the leading "1." of the game version.
WORLDS = {"1.21.4": ["21.4.9", "21.4.10-beta", "21.4.156"], "26.3": ["26.3.1", "26.3.2"]}
ASM = ["asm", "asm-tree", "asm-commons", "asm-util", "asm-analysis"]
MAVEN = "https://maven.neoforged.net/releases/"


def sha1(data): return hashlib.sha1(data).hexdigest()
def sha256(data): return hashlib.sha256(data).hexdigest()


def zipped(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in files.items():
            archive.writestr(name, data)
    return buffer.getvalue()


def build(standin):
    served = {}

    def serve(url, data):
        served[url] = data if isinstance(data, bytes) else data.encode()

    versions, metadata = [], []
    for game, loaders in WORLDS.items():
        client = zipped({"net/minecraft/client/main/Main.class": "client " + game})
        client_url = f"https://piston-data.mojang.com/v1/objects/{sha1(client)}/client.jar"
        serve(client_url, client)
        meta = json.dumps({"id": game, "type": "release", "javaVersion": {"component": "java-runtime-delta", "majorVersion": 21},
                           "downloads": {"client": {"url": client_url, "sha1": sha1(client), "size": len(client)}}}).encode()
        meta_url = f"https://piston-meta.mojang.com/v1/packages/{sha1(meta)}/{game}.json"
        serve(meta_url, meta)
        versions.append({"id": game, "type": "release", "url": meta_url, "sha1": sha1(meta)})
        for loader in loaders:
            metadata.append(loader)
            profile = {"id": "neoforge-" + loader, "inheritsFrom": game, "type": "release",
                       "mainClass": "cpw.mods.bootstraplauncher.BootstrapLauncher",
                       "libraries": [{"name": f"org.ow2.asm:{artifact}:9.7.1"} for artifact in ASM]
                       + [{"name": f"net.neoforged:neoforge:{loader}:universal"}]}
            installer = zipped({"version.json": json.dumps(profile, indent=2), "install_profile.json": json.dumps({"version": "neoforge-" + loader, "minecraft": game})})
            url = f"{MAVEN}net/neoforged/neoforge/{loader}/neoforge-{loader}-installer.jar"
            serve(url, installer)
            serve(url + ".sha256", sha256(installer))
    serve("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
          json.dumps({"latest": {"release": "26.3", "snapshot": "26.3"}, "versions": versions}))
    serve(MAVEN + "net/neoforged/neoforge/maven-metadata.xml",
          "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<metadata><groupId>net.neoforged</groupId><artifactId>neoforge</artifactId><versioning><versions>"
          + "".join(f"<version>{loader}</version>" for loader in metadata) + "</versions></versioning></metadata>\n")
    for artifact in ASM:
        jar = zipped({f"org/objectweb/asm/{artifact}.class": artifact + " 9.11.1"})
        url = f"{MAVEN}org/ow2/asm/{artifact}/9.11.1/{artifact}-9.11.1.jar"
        serve(url, jar)
        serve(url + ".sha1", sha1(jar))
    serve("https://github.com/gorilla-devs/ferium/releases/download/v4.7.1/ferium-windows-msvc.zip", zipped({"ferium.exe": standin}))
    return served


def adoptium(served, standin, major):
    """One JRE asset for any major version; its zip holds the java stand-in."""
    archive = zipped({f"jdk-{major}-jre/bin/java.exe": standin})
    link = f"https://github.com/adoptium/temurin{major}-binaries/releases/download/stand-in/OpenJDK{major}U-jre_x64_windows_hotspot.zip"
    served[link] = archive
    return json.dumps([{"binary": {"os": "windows", "architecture": "x64", "image_type": "jre",
                                   "package": {"name": link.rsplit("/", 1)[1], "link": link, "checksum": sha256(archive), "size": len(archive)}},
                        "release_name": f"jdk-{major}-stand-in"}]).encode()


def certificates(folder):
    """The CA is made on first start; one server certificate names every allowed host."""
    os.makedirs(folder, exist_ok=True)
    ca, key, server, server_key = (os.path.join(folder, name) for name in ("ca.crt", "ca.key", "server.crt", "server.key"))
    if not os.path.exists(ca):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", ca, "-days", "3650",
                        "-subj", "/CN=WeldeLor upstream stand-in CA"], check=True, capture_output=True)
    if not os.path.exists(server):
        extensions = os.path.join(folder, "server.ext")
        with open(extensions, "w") as handle:
            handle.write("subjectAltName=" + ",".join("DNS:" + host for host in HOSTS) + "\nextendedKeyUsage=serverAuth\n")
        request = os.path.join(folder, "server.csr")
        subprocess.run(["openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", server_key, "-out", request,
                        "-subj", "/CN=WeldeLor upstream stand-in"], check=True, capture_output=True)
        subprocess.run(["openssl", "x509", "-req", "-in", request, "-CA", ca, "-CAkey", key, "-CAcreateserial", "-out", server,
                        "-days", "825", "-extfile", extensions], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(server, server_key)
    return context


class Host(http.server.BaseHTTPRequestHandler):
    """Requests inside a TLS tunnel to one allowed host."""
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        host, path = self.headers.get("Host", "").split(":")[0], self.path.split("?", 1)[0]
        match = re.fullmatch(r"/v3/assets/latest/(\d+)/hotspot", path)
        if host == "api.adoptium.net" and match:
            body = adoptium(self.server.served, self.server.standin, match.group(1))
        else:
            body = self.server.served.get(f"https://{host}{path}")
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        if host not in HOSTS:
            self.send_error(404)
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        tunnel = self.server.context.wrap_socket(self.connection, server_side=True)
        Host(tunnel, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        self.send_error(404)


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True


def main():
    port, folder, standin = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    with open(standin, "rb") as handle:
        standin = handle.read()
    server = Server(("127.0.0.1", port), Proxy)
    server.context, server.standin, server.served = certificates(folder), standin, build(standin)
    print(f"upstream stand-in: proxy on 127.0.0.1:{port}, CA {os.path.join(folder, 'ca.crt')}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
