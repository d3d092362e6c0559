#!/bin/sh
# Stand-in for TeX Live 2020's install-tl-windows.bat, which cannot be had here. It installs an
# empty bin/win32/pdftex.exe into $TEXLIVE_INSTALL_PREFIX/2020 and ends with the closing lines of
# a finished installation; where it cannot create that folder it fails without them.
texdir="$TEXLIVE_INSTALL_PREFIX/2020"
echo "Installing TeX Live 2020 from: $(dirname "$0")"
echo "Installing to: $texdir"
if ! mkdir -p "$texdir/bin/win32" 2>/dev/null || ! : > "$texdir/bin/win32/pdftex.exe"; then
    echo "cannot create $texdir" >&2
    exit 1
fi
echo "running mktexlsr $texdir/texmf-dist ..."
echo "See $texdir/index.html for links to documentation."
echo "Welcome to TeX Live!"
