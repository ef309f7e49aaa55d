#!/usr/bin/env bash
# Stand-in data: fills a local video library with short clips made by Debian's ffmpeg, for the
# yt-dlp stand-in (stubs/YtDlp) and the old video site stand-in (stubs/StandInServer).
# Per video: DIR/ID/info.json (title, formats; "file" names each format's media file), the media
# files (format 6 is the high-quality FLV, 5 the plain one), and "forbidden": true where the site
# refuses the download with HTTP 403.
# Per playlist: DIR/playlists/LIST.json with its title and entry ids.
set -euo pipefail
dir=${1:?usage: make-library.sh DIR}
mkdir -p "$dir/playlists"
ff() { ffmpeg -loglevel error -y "$@"; }
clip() { # id title forbidden height freq
  local d="$dir/$1"; mkdir -p "$d"
  grep -qs '"6.flv"' "$d/info.json" && return 0
  ff -f lavfi -i "testsrc=duration=3:size=$((${4} * 16 / 9))x$4:rate=15" -f lavfi -i "sine=frequency=$5:duration=3" \
    -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -shortest "$d/18.mp4"
  ff -i "$d/18.mp4" -an -c copy "$d/136.mp4"
  ff -i "$d/18.mp4" -vn -c copy "$d/140.m4a"
  ff -f lavfi -i "testsrc=duration=3:size=320x180:rate=15" -f lavfi -i "sine=frequency=$5:duration=3" \
    -c:v flv1 -c:a libmp3lame -ar 22050 -shortest "$d/5.flv"
  ff -f lavfi -i "testsrc=duration=3:size=$((${4} * 16 / 9))x$4:rate=15" -f lavfi -i "sine=frequency=$5:duration=3" \
    -c:v flv1 -q:v 3 -c:a libmp3lame -ar 44100 -shortest "$d/6.flv"
  cat > "$d/info.json" <<JSON
{"id": "$1", "title": "$2", "forbidden": $3, "duration": 3,
 "formats": [
  {"format_id": "6", "ext": "flv", "vcodec": "flv1", "acodec": "mp3", "height": $4, "file": "6.flv"},
  {"format_id": "5", "ext": "flv", "vcodec": "flv1", "acodec": "mp3", "height": 180, "file": "5.flv"},
  {"format_id": "140", "ext": "m4a", "vcodec": "none", "acodec": "mp4a.40.2", "file": "140.m4a"},
  {"format_id": "136", "ext": "mp4", "vcodec": "avc1", "acodec": "none", "height": $4, "file": "136.mp4"},
  {"format_id": "18", "ext": "mp4", "vcodec": "avc1", "acodec": "mp4a.40.2", "height": $4, "file": "18.mp4"}
 ]}
JSON
}
clip MtN1YnoL46Q "Clip de prueba uno" false 360 440
clip ZLKZKmdZEjM "Clip de prueba dos" false 240 660
clip dQw4w9WgXcQ "Clip prohibido" true 240 880
cat > "$dir/playlists/PLstandin0001.json" <<JSON
{"id": "PLstandin0001", "title": "Lista de prueba", "entries": ["MtN1YnoL46Q", "ZLKZKmdZEjM"]}
JSON
echo "library ready in $dir"
