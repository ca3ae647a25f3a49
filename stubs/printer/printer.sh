#!/bin/sh
# Printer stand-ins: Debian's snmpd serving printer.conf on udp:127.0.0.N:161, one per N (serial PP-SN-000N).
# Usage: printer.sh start|stop [N...]   (N defaults to 2 3)
command -v snmpd > /dev/null && command -v snmpget > /dev/null || { echo "snmpd is not installed: apt-get install -y snmpd snmp" >&2; exit 1; }
here=$(cd "$(dirname "$0")" && pwd)
cmd=$1
[ $# -gt 0 ] && shift
[ $# -gt 0 ] || set -- 2 3
rc=0
for n in "$@"; do
	dir=/tmp/printerpier-printer-$n
	case $cmd in
	start)
		[ -f "$dir/pid" ] && kill -0 "$(cat "$dir/pid")" 2>/dev/null && continue
		rm -rf "$dir" && mkdir -p "$dir"
		cat > "$dir/instance.conf" <<CONF
agentaddress udp:127.0.0.$n:161
engineID printerpier-$n
sysname printer-$n
override .1.3.6.1.2.1.43.5.1.1.17.1 octet_str "PP-SN-000$n"
CONF
		MIBS= SNMP_PERSISTENT_DIR=$dir snmpd -f -Lo -C -c "$here/printer.conf,$dir/instance.conf" -p "$dir/pid" \
			-I -hr_device,hr_system,hrh_storage,hrh_filesys,hr_disk,hr_partition,hr_proc,hr_network,hr_other,hr_print,hrSWRunTable,hrSWRunPerfTable,hrSWInstalledTable \
			> "$dir/log" 2>&1 < /dev/null &
		i=0
		until snmpget -v2c -c public -r0 -t0.3 -Oqv "127.0.0.$n" .1.3.6.1.2.1.43.5.1.1.17.1 > /dev/null 2>&1; do
			i=$((i + 1))
			if [ $i -ge 30 ]; then echo "printer $n did not start:" >&2; cat "$dir/log" >&2; rc=1; break; fi
		done
		;;
	stop)
		[ -f "$dir/pid" ] || continue
		pid=$(cat "$dir/pid")
		kill "$pid" 2>/dev/null
		while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
		rm -f "$dir/pid"
		;;
	*) echo "usage: $0 start|stop [N...]" >&2; exit 2 ;;
	esac
done
exit $rc
