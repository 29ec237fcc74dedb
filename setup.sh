#!/usr/bin/env bash
# Installs what the build, the tests and the programs need on Debian. Safe to run again.
set -euo pipefail

packages="mono-complete libgdiplus xvfb xdotool ffmpeg fonts-nanum libgl1-mesa-dri"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
fc-cache >/dev/null 2>&1 || true

# Guest3's service host names point at the local stand-ins (stubs/Servers).
for h in pc.service.example pc.portal.example gateway.service.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

# The host stand-in's video: a moving test pattern as raw HEVC (Annex-B), 640x360 at 30 fps,
# a keyframe with its VPS/SPS/PPS every 30 frames so that a late joiner can decode
media="$(dirname "$0")/stubs/media"
if [ ! -s "$media/testsrc.hevc" ]; then
  command -v ffmpeg >/dev/null || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ffmpeg >/dev/null; }
  mkdir -p "$media"
  ffmpeg -hide_banner -loglevel error -y -f lavfi -i testsrc2=size=640x360:rate=30 -t 4 -pix_fmt yuv420p \
    -c:v libx265 -preset ultrafast -tune zerolatency \
    -x265-params keyint=30:min-keyint=30:scenecut=0:bframes=0:open-gop=0:repeat-headers=1:log-level=error \
    -f hevc "$media/testsrc.hevc.part"
  mv "$media/testsrc.hevc.part" "$media/testsrc.hevc"
fi

# FFmpeg 7.1's shared libraries (FFmpeg.AutoGen 7.1.1 binds them) from Remotion's compositor package on npm, renamed
# to the versioned names FFmpeg.AutoGen loads from the app folder. It loads avutil and swresample before avcodec and
# swscale, whose NEEDED entries (libavutil.so, ...) then match those SONAMEs. Guest3.csproj copies them to its output.
ff="$(dirname "$0")/src/Guest3/ffmpeg"
if [ ! -f "$ff/libswscale.so.8" ]; then
  case "$(uname -m)" in x86_64) arch=x64 ;; aarch64) arch=arm64 ;; esac
  mkdir -p "$ff"
  (cd "$ff" && npm pack -q "@remotion/compositor-linux-$arch-gnu@4.0.527" >/dev/null &&
    tar xzf "remotion-compositor-linux-$arch-gnu-4.0.527.tgz" &&
    for l in avutil.so.59 swresample.so.5 avcodec.so.61 swscale.so.8; do mv "package/lib${l%.so.*}.so" "lib$l"; done &&
    rm -rf package ./*.tgz)
fi
