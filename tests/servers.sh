# Starts the local stand-ins of the storage services for the tests and exports where they are.
# Meant to be sourced as root (tests/run.sh, .ci/run): `source tests/servers.sh`.
# A server whose port already answers is left as it is, so sourcing it twice is harmless.
# Azure: azurite (npm) on 127.0.0.1:10000; S3: moto on 127.0.0.1:5055; SFTP: sshd on 127.0.0.1:2222,
# user bwtest chrooted to its home, writable folder /in; WebDAV: apache2 mod_dav on 127.0.0.1:8088/dav/.

BW_SRV=${BW_SRV:-/tmp/bw-servers}
export BW_AZURITE=http://127.0.0.1:10000/devstoreaccount1
export BW_S3=http://127.0.0.1:5055
export BW_SFTP_PORT=2222 BW_SFTP_USER=bwtest BW_SFTP_PASSWORD=bwtest-Pass1
export BW_DAV=http://127.0.0.1:8088/dav/ BW_DAV_USER=bwdav BW_DAV_PASSWORD=bwdav-Pass1

bw_up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
bw_wait() {
  for _ in $(seq 1 120); do bw_up "$1" && return 0; sleep 0.5; done
  echo "servers.sh: nothing answers on port $1 ($2); see $BW_SRV/*.log" >&2; return 1
}
mkdir -p "$BW_SRV"

# Azure Blob: azurite 3.35 (later releases need Node 22).
if ! bw_up 10000; then
  [ -x "$BW_SRV/azurite/node_modules/.bin/azurite-blob" ] \
    || npm install --no-save --no-audit --no-fund --prefix "$BW_SRV/azurite" azurite@3.35.0 >"$BW_SRV/npm.log" 2>&1
  mkdir -p "$BW_SRV/azurite-data"
  nohup "$BW_SRV/azurite/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 \
    --location "$BW_SRV/azurite-data" --silent --skipApiVersionCheck >"$BW_SRV/azurite.log" 2>&1 &
fi

# S3: moto's server.
if ! bw_up 5055; then nohup python3 -m moto.server -H 127.0.0.1 -p 5055 >"$BW_SRV/moto.log" 2>&1 & fi

# SFTP: a second sshd with its own config and host key; the user's home is its SFTP root.
if ! bw_up 2222; then
  id bwtest >/dev/null 2>&1 || useradd -M -d /srv/bwtest -s /usr/sbin/nologin bwtest
  echo "bwtest:$BW_SFTP_PASSWORD" | chpasswd
  mkdir -p /srv/bwtest/in /run/sshd && chown root:root /srv/bwtest && chmod 755 /srv/bwtest
  chown bwtest /srv/bwtest/in
  [ -f "$BW_SRV/ssh_host_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$BW_SRV/ssh_host_key"
  cat >"$BW_SRV/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port 2222
HostKey $BW_SRV/ssh_host_key
PidFile $BW_SRV/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
UsePAM no
AllowUsers bwtest
Subsystem sftp internal-sftp
Match User bwtest
  ChrootDirectory %h
  ForceCommand internal-sftp
EOF
  /usr/sbin/sshd -f "$BW_SRV/sshd_config" -E "$BW_SRV/sshd.log"
fi

# WebDAV: apache2 with a config of its own, only reading the module files of the Debian package.
if ! bw_up 8088; then
  mkdir -p "$BW_SRV/apache/dav" "$BW_SRV/apache/lock"
  chown -R www-data "$BW_SRV/apache/dav" "$BW_SRV/apache/lock"
  htpasswd -bc "$BW_SRV/apache/htpasswd" "$BW_DAV_USER" "$BW_DAV_PASSWORD" 2>/dev/null
  M=/usr/lib/apache2/modules
  {
    for m in mpm_event alias authn_core authz_core auth_basic authn_file authz_user dav dav_fs; do
      echo "LoadModule ${m}_module $M/mod_$m.so"
    done
    cat <<EOF
ServerRoot $BW_SRV/apache
ServerName 127.0.0.1
Listen 127.0.0.1:8088
PidFile $BW_SRV/apache/httpd.pid
DefaultRuntimeDir $BW_SRV/apache
ErrorLog $BW_SRV/apache.log
User www-data
Group www-data
DAVLockDB $BW_SRV/apache/lock/davlock
Alias /dav $BW_SRV/apache/dav
<Directory $BW_SRV/apache/dav>
  Dav On
  AuthType Basic
  AuthName dav
  AuthUserFile $BW_SRV/apache/htpasswd
  Require valid-user
</Directory>
EOF
  } >"$BW_SRV/apache/httpd.conf"
  apache2 -f "$BW_SRV/apache/httpd.conf" -k start
fi

bw_wait 10000 azurite && bw_wait 5055 moto && bw_wait 2222 sshd && bw_wait 8088 apache2
