#!/usr/bin/env bash
# Makes the install tests' inputs in the folder $1: a tiny installer that prints its arguments and
# exits 1 when one is "fail", a CA that Mono trusts (in $XDG_CONFIG_HOME), one it does not, and
# copies of the installer signed under them, one of them changed after signing.
set -euo pipefail
cd "$1"
cat > installer.cs <<'CS'
class Installer
{
    static int Main(string[] args)
    {
        System.Console.WriteLine("installer args: " + string.Join(" ", args));
        return System.Array.IndexOf(args, "fail") >= 0 ? 1 : 0;
    }
}
CS
mcs -out:installer.exe installer.cs

ca() {
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=$1" -keyout "$2.key" -out "$2.crt" \
        -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign
}
signed() {
    openssl req -newkey rsa:2048 -nodes -subj "/CN=$1" -keyout "$3.key" -out "$3.csr"
    printf 'extendedKeyUsage=codeSigning\n' > "$3.ext"
    openssl x509 -req -in "$3.csr" -CA "$2.crt" -CAkey "$2.key" -CAcreateserial -days 30 -extfile "$3.ext" -out "$3.crt"
    osslsigncode sign -certs "$3.crt" -key "$3.key" -in installer.exe -out "$3.exe"
}
ca "MelroRex Test CA" trusted-ca
ca "MelroRex Untrusted CA" untrusted-ca
certmgr -add -c Trust trusted-ca.crt
signed "Zaltebex Technical Limited" trusted-ca zaltebex
signed "Other Software Ltd" trusted-ca other
signed "Zaltebex Technical Limited" untrusted-ca untrusted
perl -0777 -pe 's/a\0r\0g\0s/A\0R\0G\0S/' zaltebex.exe > tampered.exe
