#!/usr/bin/env bash
# Sets up and starts, on 127.0.0.1 only, the servers and stand-ins that Middleware.Common's jobs and tests call:
#   FTP with explicit TLS (Debian's vsftpd) on port 21 and SFTP (Debian's openssh-server) on port 2222, both for the
#   user cafecurve with password cafecurve, whose home is /tmp/cafecurve-servers/home;
#   the services stand-in (stubs/Services): weather API on http://127.0.0.1:8081, Twilio and Mailgun behind the HTTPS
#   proxy http://127.0.0.1:8443 (its own https port is 8444).
# It installs the Debian packages when missing, and makes its own CA (ca.pem) and a server certificate for 127.0.0.1,
# localhost, api.twilio.com and api.mailgun.net whose revocation list the services stand-in serves, all in
# /tmp/cafecurve-servers. The machine's trust store is left as it is: a calling process trusts the CA through
# SSL_CERT_FILE=/tmp/cafecurve-servers/ca.pem. The SFTP server's host key is put in the user's ~/.ssh/known_hosts as
# the key of [127.0.0.1]:2222, in place of an earlier one.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=/tmp/cafecurve-servers
user=cafecurve

if [ ! -x /usr/sbin/vsftpd ] || [ ! -x /usr/sbin/sshd ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq vsftpd openssh-server > /dev/null
fi

# stop what an earlier run started (a process whose command line names this folder)
for pidfile in "$dir"/*.pid; do
  [ -f "$pidfile" ] || continue
  pid=$(cat "$pidfile")
  if tr '\0' ' ' < "/proc/$pid/cmdline" 2> /dev/null | grep -q "$dir"; then
    kill "$pid"
    while kill -0 "$pid" 2> /dev/null; do sleep 0.1; done
  fi
  rm -f "$pidfile"
done

mkdir -p "$dir/home" /var/run/vsftpd/empty /run/sshd
id "$user" > /dev/null 2>&1 || useradd -d "$dir/home" -s /bin/bash "$user"
echo "$user:cafecurve" | chpasswd
chown "$user" "$dir/home"

if [ ! -f "$dir/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Cafe Curve test CA $(date +%s%N)" -keyout "$dir/ca.key" -out "$dir/ca.pem" 2> /dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$dir/server.key" -out "$dir/server.csr" 2> /dev/null
  printf 'subjectAltName=IP:127.0.0.1,DNS:localhost,DNS:api.twilio.com,DNS:api.mailgun.net\nextendedKeyUsage=serverAuth\ncrlDistributionPoints=URI:http://127.0.0.1:8081/ca.crl\n' > "$dir/server.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.pem" -CAkey "$dir/ca.key" -CAcreateserial -days 30 -extfile "$dir/server.ext" -out "$dir/server.pem" 2> /dev/null
  : > "$dir/index.txt"
  echo 01 > "$dir/crlnumber"
  printf '[ca]\ndefault_ca=local\n[local]\ndatabase=%s/index.txt\ncrlnumber=%s/crlnumber\ndefault_md=sha256\ndefault_crl_days=30\n' "$dir" "$dir" > "$dir/ca.cnf"
  openssl ca -config "$dir/ca.cnf" -gencrl -keyfile "$dir/ca.key" -cert "$dir/ca.pem" 2> /dev/null | openssl crl -outform DER -out "$dir/ca.crl"
fi
[ -f "$dir/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/ssh_host_ed25519_key"
mkdir -p -m 700 ~/.ssh
touch ~/.ssh/known_hosts
sed -i '/^\[127\.0\.0\.1\]:2222 /d' ~/.ssh/known_hosts
echo "[127.0.0.1]:2222 $(cut -d ' ' -f 1,2 "$dir/ssh_host_ed25519_key.pub")" >> ~/.ssh/known_hosts

cat > "$dir/vsftpd.conf" << CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=21
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
ssl_enable=YES
rsa_cert_file=$dir/server.pem
rsa_private_key_file=$dir/server.key
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO
ssl_ciphers=HIGH
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=30000
pasv_max_port=30099
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
CONF

cat > "$dir/sshd_config" << CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $dir/ssh_host_ed25519_key
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
Subsystem sftp internal-sftp
PidFile none
CONF

dotnet build "$here/Services" -nologo -v q > /dev/null

nohup /usr/sbin/vsftpd "$dir/vsftpd.conf" > "$dir/vsftpd.log" 2>&1 &
echo $! > "$dir/vsftpd.pid"
nohup /usr/sbin/sshd -D -e -f "$dir/sshd_config" > "$dir/sshd.log" 2>&1 &
echo $! > "$dir/sshd.pid"
nohup dotnet "$here/Services/bin/Debug/net10.0/ServicesStandIn.dll" 8081 8444 8443 "$dir/server.pem" "$dir/server.key" "$dir/ca.crl" > "$dir/services.log" 2>&1 &
echo $! > "$dir/services.pid"

for port in 21 2222 8081 8443 8444; do
  for _ in $(seq 1 100); do
    (: < "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break
    sleep 0.2
  done
  (: < "/dev/tcp/127.0.0.1/$port") 2> /dev/null || { echo "setup-servers: nothing listens on 127.0.0.1:$port" >&2; exit 1; }
done
echo "setup-servers: FTPS on 127.0.0.1:21, SFTP on 127.0.0.1:2222, weather on http://127.0.0.1:8081, HTTPS proxy on http://127.0.0.1:8443"
