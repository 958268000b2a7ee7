#!/usr/bin/env bash
# GitHub stand-in: makes real git repositories of the fixture folders under repos/OWNER/REPO in
# the folder given, and writes DEST/gitconfig, which sends https://github.com/ there.
# Use it with GIT_CONFIG_GLOBAL=DEST/gitconfig; commit in DEST/OWNER/REPO to change "upstream".
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dest=${1:?usage: setup.sh DEST}
mkdir -p "$dest"; dest=$(cd "$dest" && pwd)
cat > "$dest/gitconfig" <<CONFIG
[url "file://$dest/"]
	insteadOf = https://github.com/
[user]
	name = GitHub stand-in
	email = stand-in@localhost
[init]
	defaultBranch = main
CONFIG
for repo in "$here"/repos/*/*/; do
  name=${repo#"$here/repos/"}; name=${name%/}
  [ -d "$dest/$name/.git" ] && continue
  mkdir -p "$dest/$name"; cp -R "$repo". "$dest/$name/"
  GIT_CONFIG_GLOBAL="$dest/gitconfig" git -C "$dest/$name" init -q
  GIT_CONFIG_GLOBAL="$dest/gitconfig" git -C "$dest/$name" add -A
  GIT_CONFIG_GLOBAL="$dest/gitconfig" git -C "$dest/$name" commit -qm "Initial import of $name"
done
echo "$dest/gitconfig"
