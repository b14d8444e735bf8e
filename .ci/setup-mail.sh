# Mail test servers (sourced by .ci/run): dovecot POP3 serving one Maildir user, and an
# aiosmtpd SMTP server delivering every message into that same Maildir. Both on 127.0.0.1.
export SEAGULL_MAIL_DIR="${SEAGULL_MAIL_DIR:-/tmp/seagull-mail}"
export SEAGULL_POP3_HOST=127.0.0.1 SEAGULL_POP3_PORT="${SEAGULL_POP3_PORT:-11110}"
export SEAGULL_SMTP_HOST=127.0.0.1 SEAGULL_SMTP_PORT="${SEAGULL_SMTP_PORT:-2525}"
export SEAGULL_MAIL_USER=seagull SEAGULL_MAIL_PASSWORD=secret SEAGULL_MAIL_ADDRESS=seagull@example.com
(
  set -e
  if ! command -v dovecot >/dev/null || ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
    apt-get update -qq >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-pop3d python3-aiosmtpd >/dev/null 2>&1
  fi
  d="$SEAGULL_MAIL_DIR"; src="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/tests/data/mail"
  mkdir -p "$d"/run "$d"/state "$d"/Maildir/{new,cur,tmp}
  sed -e "s|@DIR@|$d|g" -e "s|@PORT@|$SEAGULL_POP3_PORT|g" "$src/dovecot.conf" > "$d/dovecot.conf"
  echo "$SEAGULL_MAIL_USER:{PLAIN}$SEAGULL_MAIL_PASSWORD" > "$d/users"
  chown -R nobody:nogroup "$d/Maildir"; chmod 755 "$d"
  up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
  up "$SEAGULL_POP3_PORT" || dovecot -c "$d/dovecot.conf"
  up "$SEAGULL_SMTP_PORT" || nohup setpriv --reuid=nobody --regid=nogroup --clear-groups /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$SEAGULL_SMTP_PORT" \
    -c aiosmtpd.handlers.Mailbox "$d/Maildir" >"$d/smtp.log" 2>&1 &
  for i in $(seq 50); do up "$SEAGULL_POP3_PORT" && up "$SEAGULL_SMTP_PORT" && exit 0; sleep 0.2; done
  echo "setup-mail: servers did not start" >&2; exit 1
)
