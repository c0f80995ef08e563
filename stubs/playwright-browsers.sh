#!/usr/bin/env bash
# Stand-in for the Chromium headless shell that release builds bundle beside the app: lays out
# <app folder>/ms-playwright so that PlaywrightBrowserLocator finds a headless shell there, whose
# executable runs Debian's /usr/bin/chromium. Nothing is downloaded.
# Usage: stubs/playwright-browsers.sh <app folder holding .playwright/package/browsers.json>
set -euo pipefail
app="${1:?usage: playwright-browsers.sh <app folder>}"

# The revision Playwright expects comes from the browsers.json its package copies beside the app.
revision=$(sed -n '/"chromium-headless-shell"/,/"revision"/ s/.*"revision": *"\([0-9]*\)".*/\1/p' \
  "$app/.playwright/package/browsers.json")
case "$(uname -m)" in
  aarch64|arm64) platform=chrome-headless-shell-linux-arm64 ;;
  *) platform=chrome-headless-shell-linux64 ;;
esac

shell_dir="$app/ms-playwright/chromium_headless_shell-$revision/$platform"
mkdir -p "$shell_dir"
cat > "$shell_dir/chrome-headless-shell" <<'SHELL'
#!/bin/sh
# Stand-in for Chrome Headless Shell: Debian's Chromium, run with Playwright's arguments.
exec /usr/bin/chromium "$@"
SHELL
chmod +x "$shell_dir/chrome-headless-shell"
