#!/bin/sh
# Stand-in for the SelmeTix player (ExecutableLocation) that the updater starts at the end:
# it only prints the folder it was started in and the arguments it was given.
echo "Player stand-in started in $(pwd) with arguments: $*"
