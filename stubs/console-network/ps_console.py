# Stand-in for the club PC's console helper and the PlayStation behind it, for running the
# program's PS control where neither exists. It sends nothing over the network: each console's
# power state is kept by HOST in consoles.json beside this file.
# Usage, as ConsoleNetwork.Run calls it: ps_console.py status|wake|standby HOST --user PROFILE
import json
import os
import sys

STATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "consoles.json")


def reply(ok, message, code=0, **extra):
    print(json.dumps(dict(ok=ok, message=message, **extra), ensure_ascii=False))
    sys.exit(code)


def main(args):
    command, host = args[0], args[1]
    states = {}
    if os.path.exists(STATE):
        with open(STATE, encoding="utf-8") as f:
            states = json.load(f)
    if command == "status":
        on = states.get(host) == "on"
        reply(True, "PS " + host + ": " + ("включена" if on else "в режиме покоя"), paired=True)
    if command not in ("wake", "standby"):
        reply(False, "Неизвестная команда PS: " + command, 2)
    states[host] = "on" if command == "wake" else "standby"
    with open(STATE, "w", encoding="utf-8") as f:
        json.dump(states, f)
    reply(True, "PS " + host + (" включена" if command == "wake" else " переведена в режим покоя"), paired=True)


if __name__ == "__main__":
    main(sys.argv[1:])
