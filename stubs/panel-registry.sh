#!/bin/bash
# Writes the panel's registry values that PSAMailbackup reads (Mono keeps HKLM in files under
# /etc/mono/registry): the panel database login of key SOFTWARE\PLESK\PSA Config\Config, read by
# psaobsolete.psa (MYSQL_HOST/MYSQL_PORT/MYSQL_DB default to localhost/3306/psa), and the same login
# in the panel's own key SOFTWARE\ZALNOTOR\PSA Config\Config, read by the dump agents' Psafactory.
set -e
for key in plesk zalnotor; do
dir="/etc/mono/registry/LocalMachine/software/$key/psa config/config"
mkdir -p "$dir"
[ -f "$dir/values.xml" ] && grep -q MYSQL_LOGIN "$dir/values.xml" && continue
cat > "$dir/values.xml" <<'XML'
<values>
<value name="MYSQL_LOGIN" type="string">admin</value>
<value name="MYSQL_PASSWORD" type="string">setup</value>
</values>
XML
done
