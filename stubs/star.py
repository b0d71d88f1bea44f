# Stand-in for star.py, the entrypoint of the Star runtime. The Star runtime is not part of
# this repository; this file only reports what the `star` launcher handed it, then exits 0.
import os
import sys

print("star.py stand-in (not the Star runtime)")
print("python: " + sys.executable)
print("cwd: " + os.getcwd())
for name in ("PYTHONUTF8", "PYTHONIOENCODING", "STAR_LAUNCHER_BITNESS", "STAR_LAUNCHER_TYPE"):
    print(name + "=" + os.environ.get(name, ""))
for arg in sys.argv[1:]:
    print("arg: [" + arg + "]")
