#!/usr/bin/env bash
# Starts what DorriRia and its tests need on this machine, each only if it is not already up:
# MariaDB with db/schema.sql, SMTP (aiosmtpd, maildir /tmp/dorriria/smtp), S3 (moto, bucket quatefeneu),
# the Hybrid web service stand-in, and the Exchange stand-in's mailbox of emailLoginID.
set -e
cd "$(dirname "$0")/.."
D=/tmp/dorriria
mkdir -p $D/smtp/tmp $D/smtp/new $D/smtp/cur $D/hybrid "${EWS_MAILBOX_ROOT:-$D/mailstore}/bounces@mailer.example/Inbox"
up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
wait_up() { for i in $(seq 120); do up $1 && return 0; sleep 0.5; done; echo "port $1 did not open"; return 1; }
if ! up 3306; then (service mariadb start || (mysqld_safe &)) >/dev/null 2>&1; wait_up 3306; fi
mariadb -uroot < db/schema.sql
if ! up 2525; then
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox $D/smtp >$D/smtp.log 2>&1 &
  wait_up 2525
fi
if ! up 4566; then nohup python3 -m moto.server -p 4566 >$D/moto.log 2>&1 & wait_up 4566; fi
python3 -c "import boto3; boto3.client('s3', endpoint_url='http://127.0.0.1:4566', region_name='eu-west-1',
  aws_access_key_id='x', aws_secret_access_key='x').create_bucket(Bucket='quatefeneu',
  CreateBucketConfiguration={'LocationConstraint': 'eu-west-1'})" >/dev/null 2>&1 || true
if [ -f stubs/hybrid_service.py ] && ! up 8085; then
  nohup /usr/bin/python3 stubs/hybrid_service.py 8085 $D/hybrid >$D/hybrid.log 2>&1 &
  wait_up 8085
fi
