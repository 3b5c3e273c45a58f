#!/bin/bash
# Run by UPScom with an event's text: sends it to all logged-in users.
echo "$1" | wall
