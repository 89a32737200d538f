# Sourced: builds and starts the stand-ins (libsecur32.so, the SignIn proxy), then exports https_proxy and LD_LIBRARY_PATH.
s=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
gcc -shared -fPIC -o "$s/libsecur32.so" "$s/secur32.c"
c=$HOME/.roam-signin
[ -f "$c/cert.pem" ] || { mkdir -p "$c" && openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=login.microsoftonline.com -addext subjectAltName=DNS:login.microsoftonline.com -keyout "$c/key.pem" -out "$c/cert.pem" -days 3650 2>/dev/null && cert-sync --user "$c/cert.pem" >/dev/null; }
dotnet build -v q -nologo "$s/SignIn" >/dev/null
exec 3< <(exec dotnet "$s/SignIn/bin/Debug/net10.0/SignIn.dll" "$c/cert.pem" "$c/key.pem")
SIGNIN_PID=$!
read -r port <&3
export https_proxy=http://127.0.0.1:$port LD_LIBRARY_PATH=$s${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
