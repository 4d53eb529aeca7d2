#!/usr/bin/env bash
# Runs each job of NasProxyToggle as a user would, under Xvfb: xvfb-run -a bash tests/run.sh
cd "$(dirname "$0")/.."
dotnet build NasProxyToggle.csproj -c Release -o bin -nologo -v q || exit 1
cc -shared -fPIC -o bin/libwininet.so stubs/wininet.c || exit 1
export NAS_PROXY_HOST=127.0.0.1
tmp=$(mktemp -d)
trap '[ -n "$proxy" ] && kill "$proxy"; rm -rf "$tmp"' EXIT
pass=0 fail=0

# A fresh HOME; with values, the Internet Settings key holding them in Mono's form.
home() {
    export HOME=$(mktemp -d -p "$tmp")
    key="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings"
    [ $# -eq 0 ] && return
    mkdir -p "$key"
    printf '<values>%s</values>' "$1" > "$key/values.xml"
    cp "$key/values.xml" "$HOME/seed.xml"
}

# Runs the command, waits for its box, reads the title, presses Return and waits for the end.
run() {
    "$@" 2> "$HOME/err" &
    local pid=$! win
    win=$(timeout 60 xdotool search --sync --name '^NAS' | head -n 1)
    title=$(xdotool getwindowname "$win" 2> /dev/null)
    xdotool key Return
    timeout 20 tail --pid=$pid -f /dev/null || kill $pid
}

val() {
    tr -d '\n' < "$key/values.xml" | grep -o "name=\"$1\"[^>]*>[^<]*" | sed 's/.*>//'
}

refreshed() {
    [ "$(grep '^wininet:' "$HOME/err" | tr '\n' ,)" = "wininet: InternetSetOption 39,wininet: InternetSetOption 37," ]
}

result() {
    if [ "$2" -eq 0 ]
    then
        pass=$((pass + 1)); echo "PASS $1"
    else
        fail=$((fail + 1)); echo "FAIL $1 (title '$title')"; cat "$HOME/err" "$key/values.xml" 2> /dev/null
    fi
}

home '<value name="ProxyEnable" type="int">0</value><value name="ProxyServer" type="string">other:3128</value>'
run bash stubs/start.sh
[ "$title" = "NAS 代理不可用" ] && cmp -s "$HOME/seed.xml" "$key/values.xml" && ! grep -q wininet "$HOME/err"
result "unreachable NAS leaves the settings" $?

home
run mono bin/NasProxyToggle.exe
[ "$title" = "NAS 代理" ] && [ ! -e "$key" ] && ! grep -q wininet "$HOME/err"
result "missing Internet Settings key fails" $?

tinyproxy -d -c stubs/tinyproxy.conf > "$tmp/tinyproxy.log" 2>&1 &
proxy=$!
for i in $(seq 50); do (exec 3<> /dev/tcp/127.0.0.1/7890) 2> /dev/null && break; sleep 0.2; done

home '<value name="ProxyEnable" type="int">1</value><value name="ProxyServer" type="string">other:3128</value><value name="AutoConfigURL" type="string">http://127.0.0.1/pac</value>'
run bash stubs/start.sh
[ "$title" = "NAS 代理已开启" ] && [ "$(val ProxyServer)" = 127.0.0.1:7890 ] && [ "$(val ProxyEnable)" = 1 ] \
    && ! grep -q AutoConfigURL "$key/values.xml" && refreshed
result "turn on over another proxy" $?

home '<value name="ProxyEnable" type="int">1</value><value name="ProxyServer" type="string">127.0.0.1:7890</value>'
run bash stubs/start.sh
[ "$title" = "NAS 代理已关闭" ] && [ "$(val ProxyServer)" = 127.0.0.1:7890 ] && [ "$(val ProxyEnable)" = 0 ] && refreshed
result "turn off" $?

echo "$pass passed, $fail failed"
[ "$fail" -eq 0 ]
