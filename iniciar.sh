#!/usr/bin/env bash
# Arranca K-POS fuera de Windows: compila si hace falta, prepara las impresoras de prueba (CUPS),
# levanta el sustituto de K-ERP y abre la App bajo Xvfb con Mono. Lo que se escriba en la entrada
# estándar (una línea JSON por mensaje) llega a la App como mensaje de la página; las respuestas y
# eventos salen por la salida estándar.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build SytaNor.slnx -nologo -v q >&2
bash stubs/Impresoras/impresoras.sh >&2
PUERTO=${KERP_PUERTO:-8765}
mono stubs/KErp/bin/Debug/net48/KErp.exe "$PUERTO" stubs/KErp/datos.json >&2 &
KERP=$!
trap 'kill $KERP 2>/dev/null' EXIT
sleep 2
echo "Para vincular: {\"id\":\"1\",\"accion\":\"vincular\",\"datos\":{\"servidor\":\"http://127.0.0.1:$PUERTO\",\"codigo\":\"<código de arriba>\"}}" >&2
xvfb-run -a mono SytaNor.App/bin/Debug/net48/K-POS.exe
