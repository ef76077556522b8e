#!/usr/bin/env bash
# Starts the device controller with the stand-ins of stubs/: builds, makes the device certificate
# for the printer stand-in's serial number, runs the stand-in Job Server on the sample data (port
# 8750, as App.config's JobServerURL), sets the printer stand-in's state, and opens the window.
set -e
cd "$(dirname "$0")/.."
dotnet build Device_Controller.slnx -v q -nologo
bash stubs/make-cert.sh DC0001
mono stubs/JobServerStub/bin/Debug/net48/JobServerStub.exe 8750 stubs/data &
trap 'kill $!' EXIT
export PRINTER_NAME=CardPrinter PRINTER_SERIAL=DC0001 MONO_IOMAP=all
mono src/bin/Debug/net48/Device_Controller.exe
