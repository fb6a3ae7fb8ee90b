# Sourced by test.sh and start.sh with the directories that hold Wavely.exe. Stands in for what
# Windows supplies: builds the native stand-ins (libkernel32.so, libnvapi64.so,
# libMagnification.so) into those directories, gives Mono's registry a MachineGuid derived from
# /etc/machine-id, starts the activation service stand-in and points WAVELY_ACTIVATION_URL at it.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
for dir in "$@"; do
    gcc -shared -fPIC -o "$dir/libkernel32.so" "$stubs/kernel32.c" -ldl &&
    gcc -shared -fPIC -o "$dir/libnvapi64.so" "$stubs/nvapi64.c" &&
    gcc -shared -fPIC -o "$dir/libMagnification.so" "$stubs/magnification.c" || return 1
    # Mono's own config sends kernel32.dll to its internal functions; this map in Wavely.exe.config
    # sends it to the stand-in instead.
    grep -q libkernel32 "$dir/Wavely.exe.config" ||
        sed -i 's|</configuration>|  <dllmap dll="kernel32.dll" target="libkernel32.so" os="!windows" />\n</configuration>|' "$dir/Wavely.exe.config"
done
stand_ins=$(mktemp -d)
export MONO_REGISTRY_PATH="$stand_ins/registry"
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/cryptography"
machine=$(tr -d '\n-' < /etc/machine-id 2>/dev/null || tr -d '\n-' < /proc/sys/kernel/random/uuid)
printf '<values><value name="MachineGuid" type="string">%s-%s-%s-%s-%s</value></values>' \
    "${machine:0:8}" "${machine:8:4}" "${machine:12:4}" "${machine:16:4}" "${machine:20:12}" \
    > "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/cryptography/values.xml"
python3 "$stubs/activation-service" > "$stand_ins/url" &
service=$!
trap 'kill $service 2>/dev/null; rm -rf "$stand_ins"' EXIT
for i in $(seq 50); do [ -s "$stand_ins/url" ] && break; sleep 0.1; done
export WAVELY_ACTIVATION_URL=$(head -n 1 "$stand_ins/url")
