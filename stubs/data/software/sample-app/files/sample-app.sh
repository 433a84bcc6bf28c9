#!/bin/sh
# 示例应用 2.0.0：更新程序在更新完成后启动它。
# 启动时在自身目录的 Logs/started.log 里追加一行记录，用来确认应用已被重新启动。
cd "$(dirname "$0")" || exit 1
mkdir -p Logs
echo "sample-app 2.0.0 已启动 $(date '+%Y-%m-%d %H:%M:%S')" | tee -a Logs/started.log
