#!/bin/sh
# Installer stand-in served by the update-server stand-in: it installs nothing.
echo "WinScraper installer stand-in: nothing was installed."
