#!/usr/bin/env bash
# Starts SkillShelf with every stand-in: sets up the GitHub stand-in, starts the skills.sh
# stand-in, puts stubs/bin first on PATH, then runs the desktop program with the arguments given
# (under xvfb-run when there is no display). HOME and SKILLSHELF_DATA are used as they are.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${SKILLSHELF_STUBS:-${TMPDIR:-/tmp}/skillshelf-stubs}
bash "$here/github/setup.sh" "$work/github" >/dev/null
export GIT_CONFIG_GLOBAL="$work/github/gitconfig"
rm -f "$work/catalog.out"
python3 "$here/skills-sh/server.py" > "$work/catalog.out" &
catalog=$!
trap 'kill $catalog 2>/dev/null' EXIT
until grep -q listening "$work/catalog.out" 2>/dev/null; do sleep 0.1; done
export SKILLSHELF_CATALOG=$(awk '{print $3}' "$work/catalog.out")
export PATH="$here/bin:$PATH"
if [ ! -e /usr/bin/open ] && [ -w /usr/bin ]; then install -m 755 "$here/bin/open" /usr/bin/open; fi
dotnet build "$here/../src/SkillShelf.Desktop" -v q -nologo >/dev/null
app=("dotnet" "run" "--no-build" "--project" "$here/../src/SkillShelf.Desktop" "--")
if [ -z "${DISPLAY:-}" ] && [ "$*" != "--check-updates" ]; then app=(xvfb-run -a -s "-screen 0 1280x800x24" "${app[@]}"); fi
"${app[@]}" "$@"
