#!/bin/bash
# Writes the panel's registry values that PSAMailbackup reads (Mono keeps HKLM in files under
# /etc/mono/registry): the panel database login of key SOFTWARE\PLESK\PSA Config\Config, read by
# psaobsolete.psa (MYSQL_HOST/MYSQL_PORT/MYSQL_DB default to localhost/3306/psa).
set -e
dir="/etc/mono/registry/LocalMachine/software/plesk/psa config/config"
mkdir -p "$dir"
cat > "$dir/values.xml" <<'XML'
<values>
<value name="MYSQL_LOGIN" type="string">admin</value>
<value name="MYSQL_PASSWORD" type="string">setup</value>
</values>
XML
