@echo off
rem Stand-in for the engine package's service script; the app only checks that it exists.
echo Service management is not part of this stand-in package.
