#!/usr/bin/env bash
# Starts the stand-in devices a scan meets, each on its own loopback address (README: Stand-ins), and leaves them
# running: installs with apt-get what they need that the machine lacks, then starts each one not already running.
# Run as root from a built checkout (`dotnet build` first); .ci/run sources it and stops, when it ends, the
# processes whose ids it adds to `pids`.
set -euo pipefail
cd "$(dirname "${BASH_SOURCE[0]}")/.."

need=""
command -v mono >/dev/null || need="$need mono-complete"
command -v curl >/dev/null || need="$need curl"
[ -x /usr/sbin/slapd ] && command -v ldapsearch >/dev/null || need="$need slapd ldap-utils"
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need
    # Debian's own slapd (on every address) is not the directory stand-in below
    invoke-rc.d slapd stop >/dev/null 2>&1 || true
fi

# The Linux server's sshd, installed without starting the system's own sshd (invoke-rc.d asks policy-rc.d).
if [ ! -x /usr/sbin/sshd ]; then
    policy=""
    [ -e /usr/sbin/policy-rc.d ] || { policy=/usr/sbin/policy-rc.d; printf '#!/bin/sh\nexit 101\n' > $policy; chmod +x $policy; }
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server
    [ -z "$policy" ] || rm -f $policy
fi
# The SNMP device's snmpd, likewise; a system snmpd already running is stopped (it may hold port 161 on all addresses).
if [ ! -x /usr/sbin/snmpd ]; then
    policy=""
    [ -e /usr/sbin/policy-rc.d ] || { policy=/usr/sbin/policy-rc.d; printf '#!/bin/sh\nexit 101\n' > $policy; chmod +x $policy; }
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq snmpd
    [ -z "$policy" ] || rm -f $policy
fi
[ ! -e /run/snmpd.pid ] || /etc/init.d/snmpd stop >/dev/null 2>&1 || true

# The devices, each on its own loopback address.
# 127.0.0.6: the Asigra DS-Client stand-in (HTTP on 4411).
dsclient_up() { (exec 3<>/dev/tcp/127.0.0.6/4411) 2>/dev/null; }
if ! dsclient_up; then
    mono stubs/DsClient/bin/Debug/net48/DsClient.exe >/dev/null & pids+=($!)
    for _ in $(seq 50); do dsclient_up && break; sleep 0.2; done
    dsclient_up
fi
# 127.0.0.5, the ESX host (stubs/Esx): its SDK over HTTPS, with a self-signed certificate it makes at start.
esx_answers() {
    curl -sk https://127.0.0.5/sdk -d '<soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/"><soapenv:Body><RetrieveServiceContent xmlns="urn:vim25"><_this type="ServiceInstance">ServiceInstance</_this></RetrieveServiceContent></soapenv:Body></soapenv:Envelope>' | grep apiType >/dev/null
}
if ! esx_answers; then
    dotnet stubs/Esx/bin/Debug/net10.0/Esx.dll >/dev/null & pids+=($!)
    for _ in $(seq 60); do esx_answers && break; sleep 1; done
    esx_answers
fi

# 127.0.0.4, the Linux server: Debian's sshd with stubs/sshd/sshd_config, a host key made here, and its users
# (assetscan logs into this machine; assetfake is the tests' host of another kind, see the config).
id assetscan >/dev/null 2>&1 || useradd -m -s /bin/bash assetscan
id assetfake >/dev/null 2>&1 || useradd -m -d /home/assetfake -s /bin/sh assetfake
printf 'assetscan:Scan-4-pass\nassetfake:Fake-4-pass\n' | chpasswd
if ! (exec 3<>/dev/tcp/127.0.0.4/22) 2>/dev/null; then
    mkdir -p /run/sshd
    sshkeys=$(mktemp -d)
    ssh-keygen -q -t ed25519 -N '' -f "$sshkeys/host_key"
    /usr/sbin/sshd -D -f "$PWD/stubs/sshd/sshd_config" -h "$sshkeys/host_key" & pids+=($!)
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.4/22) 2>/dev/null && break; sleep 0.2; done
    (exec 3<>/dev/tcp/127.0.0.4/22) 2>/dev/null
fi

# 127.0.0.2: the Windows PC (WMI on TCP 135), unless it already runs.
if ! (exec 3<>/dev/tcp/127.0.0.2/135) 2>/dev/null; then
    dotnet stubs/WindowsPc/bin/Debug/net10.0/WindowsPc.dll & pids+=($!)
fi
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.2/135) 2>/dev/null && break; sleep 0.2; done
(exec 3<>/dev/tcp/127.0.0.2/135) 2>/dev/null
# Active Directory (ADSI fallback): slapd on 127.0.0.1:389
bash stubs/ActiveDirectory/slapd.sh & pids+=($!)
for i in $(seq 50); do ldapsearch -x -H ldap://127.0.0.1:389/ -b "" -s base >/dev/null 2>&1 && break; sleep 0.2; done
ldapsearch -x -H ldap://127.0.0.1:389/ -b "" -s base defaultNamingContext | grep "^defaultNamingContext:" >/dev/null

# 127.0.0.3, the SNMP device: Debian's snmpd with stubs/snmpd/snmpd.conf, unless it already runs; started with a
# fresh state directory so that the configuration's v3 users are created anew; ready once its log shows its version.
snmpdir=/tmp/asset-discovery-snmpd
if ! { [ -e $snmpdir/snmpd.pid ] && kill -0 "$(cat $snmpdir/snmpd.pid)" 2>/dev/null; }; then
    rm -rf $snmpdir && mkdir -p $snmpdir
    MIBS= MIBDIRS=$snmpdir SNMP_PERSISTENT_DIR=$snmpdir /usr/sbin/snmpd -f -I -smux -C -c "$PWD/stubs/snmpd/snmpd.conf" \
        -Lf $snmpdir/snmpd.log -p $snmpdir/snmpd.pid & pids+=($!)
    for _ in $(seq 50); do grep -q "NET-SNMP version" $snmpdir/snmpd.log 2>/dev/null && break; sleep 0.2; done
    grep -q "NET-SNMP version" $snmpdir/snmpd.log || { cat $snmpdir/snmpd.log; exit 1; }
fi
