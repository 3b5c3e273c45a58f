#!/bin/bash
# Run by UPScom (as root) to shut down and power off this computer when ForceShutdown is off.
shutdown -h now
