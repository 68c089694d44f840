#!/usr/bin/env bash
# Stand-in voor het thuisnetwerk van de klant (geen echt netwerk): twee network namespaces aan
# weerszijden van een veth-paar. ebc-pc is de computer van de klant (192.168.178.20/24, standaardroute
# via de router .1); ebc-lan houdt de router en de apparaten als extra adressen. Een apparaat neemt
# alleen TCP-verbindingen aan en sluit ze weer: meer vraagt de scan niet. Namen staan in de hosts van ebc-pc.
# Gebruik, als root: stubs/thuisnetwerk.sh COMMANDO [ARG...] - draait het commando in ebc-pc en
# ruimt daarna alles op (en eerst wat een vorige keer bleef staan).
set -eu
PC=ebc-pc LAN=ebc-lan NET=192.168.178
# laatste getal, poorten, naam (- is geen naam)
APPARATEN="1 80,443 fritz.box
7 6053 -
10 80,502 omvormer
23 8080,9000 laadpaal
42 80,1883 smappee"

opruimen(){
  for ns in $PC $LAN; do
    ip netns pids $ns 2>/dev/null | xargs -r kill 2>/dev/null || true
    ip netns del $ns 2>/dev/null || true
  done
  rm -rf /etc/netns/$PC
}
opruimen
trap opruimen EXIT
ip netns add $PC
ip netns add $LAN
ip link add eth0 netns $PC type veth peer name eth0 netns $LAN
for ns in $PC $LAN; do ip -n $ns link set lo up; ip -n $ns link set eth0 up; done
ip -n $PC addr add $NET.20/24 dev eth0
ip -n $PC route add default via $NET.1
mkdir -p /etc/netns/$PC
: > /etc/netns/$PC/resolv.conf
echo "127.0.0.1 localhost" > /etc/netns/$PC/hosts
LUISTER=""
while read -r nr poorten naam; do
  ip -n $LAN addr add $NET.$nr/24 dev eth0
  [ "$naam" = - ] || echo "$NET.$nr $naam" >> /etc/netns/$PC/hosts
  for p in ${poorten//,/ }; do LUISTER="$LUISTER $NET.$nr:$p"; done
done <<< "$APPARATEN"

# De apparaten: luisteren, aannemen, sluiten. "klaar" zodra alle poorten open staan.
exec 3< <(ip netns exec $LAN python3 -u -c '
import selectors, socket, sys
sel = selectors.DefaultSelector()
for a in sys.argv[1:]:
    h, p = a.split(":")
    s = socket.create_server((h, int(p)))
    sel.register(s, selectors.EVENT_READ)
print("klaar")
while True:
    for k, _ in sel.select():
        k.fileobj.accept()[0].close()
' $LUISTER)
read -r _ <&3
ip netns exec $PC "$@"
