#!/usr/bin/env bash
# Stand-in for the Active Directory that the ADSI fallback asks (GetADSIResult/ADSIPreScan): Debian's slapd on
# 127.0.0.1:389 with the schema of activedirectory.schema, a rootDSE naming the default naming context, and the
# entries of directory.ldif. The first-commit code binds without a server ("LDAP://rootDSE", then
# "LDAP://CN=Computers,<defaultNamingContext>"); Mono's DirectoryEntry takes the first part of such a path for the
# server's host name, so /etc/hosts names both as 127.0.0.1 (standing in for the domain controller locator), and
# the default search base stands for the DN that the second path then lacks.
# Runs in the foreground; exits at once when the directory already answers.
set -euo pipefail
cd "$(dirname "$0")"
base="DC=example,DC=com"
url="ldap://127.0.0.1:389/"
if ldapsearch -x -H "$url" -b "" -s base defaultNamingContext 2>/dev/null | grep "^defaultNamingContext: $base" >/dev/null; then
    exit 0
fi
grep -q " rootDSE " /etc/hosts || echo "127.0.0.1 rootDSE CN=Computers,$base" >> /etc/hosts

dir=$(mktemp -d)
printf 'dn:\ndefaultNamingContext: %s\n' "$base" > "$dir/rootdse.ldif"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include $PWD/activedirectory.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $dir/slapd.pid
rootDSE $dir/rootdse.ldif
defaultsearchbase "$base"
database mdb
suffix "$base"
directory $dir
access to * by * read
CONF
slapadd -q -f "$dir/slapd.conf" -l directory.ldif
exec slapd -d 0 -f "$dir/slapd.conf" -h "$url"
