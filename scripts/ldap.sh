# Sourced by scripts/start: Debian's slapd on ldap://127.0.0.1:3890 with its own config and data
# under .run, loaded afresh from db/directory.ldif (the directory that Company_Setup names).
rm -rf "$RUN/ldap"; mkdir -p "$RUN/ldap"
sed "s#@RUN@#$RUN#g" "$ROOT/db/slapd.conf" > "$RUN/slapd.conf"
slapadd -q -f "$RUN/slapd.conf" -l "$ROOT/db/directory.ldif"
# -d keeps slapd in the foreground, so the pid that bg writes (for scripts/stop) is slapd's.
bg slapd slapd -d 0 -h ldap://127.0.0.1:3890/ -f "$RUN/slapd.conf"
wait_port 3890
