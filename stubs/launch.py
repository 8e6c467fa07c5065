"""Stand-in for the bundled local zplay service. It binds the session address on loopback, prints
the readiness line that the window waits for, and serves a session page that shows the display
settings saved in display-settings.txt in its working directory. It exits non-zero when the port
cannot be bound."""
import argparse
import html
import http.server
import sys
import webbrowser

ADDRESS = "http://127.0.0.1:8765"


class SessionPage(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/":
            self.send_error(404)
            return
        try:
            with open("display-settings.txt", encoding="utf-8") as settings:
                lines = settings.read().splitlines()
            body = "<p>رزولوشن ارسالی: %s</p><p>کیفیت تصویر: %s</p>" % tuple(
                html.escape(line) for line in (lines + ["", ""])[:2])
        except OSError:
            body = "<p>تنظیمات تصویر هنوز ذخیره نشده است.</p>"
        page = ('<!doctype html><html lang="fa" dir="rtl"><meta charset="utf-8">'
                "<title>zplay</title><h1>جلسهٔ zplay</h1>" + body + "</html>").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(page)))
        self.end_headers()
        self.wfile.write(page)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--no-browser", action="store_true")
    arguments = parser.parse_args()
    try:
        server = http.server.HTTPServer(("127.0.0.1", 8765), SessionPage)
    except OSError as error:
        print("zplay could not bind %s: %s" % (ADDRESS, error), file=sys.stderr)
        return 1
    print("zplay is running at " + ADDRESS, flush=True)
    if not arguments.no_browser:
        webbrowser.open(ADDRESS)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
