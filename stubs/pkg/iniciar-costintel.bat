@rem Stand-in for the app's launcher: the app itself is not part of this source.
@echo off
echo CostIntel Industrial would start here.
pause
