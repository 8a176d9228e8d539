#!/usr/bin/env bash
# Stand-in for the till's printers and cash drawer (the Windows spooler with a thermal ticket
# printer and a dot-matrix printer). CUPS from Debian with two raw queues whose output lands in
# files: POS80 (ticket; the drawer pulse from `lp -o raw` lands here too) and MATRICIAL.
# Mono's System.Drawing.Printing sees them as installed printers. Each job replaces its file.
# CUPS runs no filter on a raw queue, and a plain `file:` device then writes nothing, so the
# queues use a small backend (kpos-archivo) that copies each job to its file.
# Idempotent: installs CUPS only when missing, starts cupsd only when not running.
# Output folder: $KPOS_IMPRESORAS (default /var/spool/kpos-impresoras).
set -euo pipefail
export LC_ALL=C
SALIDA=${KPOS_IMPRESORAS:-/var/spool/kpos-impresoras}
SUDO=; [ "$(id -u)" = 0 ] || SUDO=sudo

if ! command -v cupsd >/dev/null || ! command -v lpadmin >/dev/null || ! command -v lp >/dev/null; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq cups cups-client cups-bsd >/dev/null
fi

# The backend runs as lp (mode 0755) and writes the job whole, then renames it into place.
$SUDO tee /usr/lib/cups/backend/kpos-archivo >/dev/null <<'SH'
#!/bin/sh
# K-POS stand-in backend: copies each job to the file its URI names (kpos-archivo:/path).
[ $# -eq 0 ] && { echo 'file kpos-archivo "Unknown" "K-POS archivo"'; exit 0; }
umask 022
destino=${DEVICE_URI#kpos-archivo:}
if [ $# -ge 6 ]; then cat "$6"; else cat; fi > "$destino.tmp" && mv -f "$destino.tmp" "$destino"
SH
$SUDO chmod 0755 /usr/lib/cups/backend/kpos-archivo
$SUDO mkdir -p "$SALIDA"
$SUDO chown lp:lp "$SALIDA"

corre() { [ "$(lpstat -r 2>/dev/null)" = 'scheduler is running' ]; }
if ! corre; then
    $SUDO mkdir -p /run/cups
    $SUDO cupsd
fi
for _ in $(seq 50); do corre && break; sleep 0.2; done
corre || { echo "cupsd no arrancó" >&2; exit 1; }

for cola in POS80 MATRICIAL; do
    $SUDO lpadmin -p "$cola" -E -v "kpos-archivo:$SALIDA/$cola.prn" -o printer-is-shared=false
done

# Mono maps "Lucida Console" (MotorTicket's body font) to the proportional DejaVu Sans, which
# breaks the ticket's columns: point it at a monospace font.
ALIAS=/etc/fonts/conf.d/09-kpos-lucida-console.conf
if [ ! -f $ALIAS ]; then
    $SUDO tee $ALIAS >/dev/null <<'XML'
<?xml version="1.0"?>
<!DOCTYPE fontconfig SYSTEM "fonts.dtd">
<fontconfig>
  <alias binding="same">
    <family>Lucida Console</family>
    <prefer><family>DejaVu Sans Mono</family><family>monospace</family></prefer>
  </alias>
</fontconfig>
XML
fi

echo "Impresoras: POS80 -> $SALIDA/POS80.prn, MATRICIAL -> $SALIDA/MATRICIAL.prn"
