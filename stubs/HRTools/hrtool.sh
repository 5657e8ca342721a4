#!/usr/bin/env bash
# Stand-in for the HR 8-bit tool chain, the maker's own programs (hicp, evmeria, hrco, hasm, hlink,
# idb, HDASM), which are not to be had here. Each tools/bin/*.exe and toolsasm/bin/*.exe runs this
# script with the tool's name. It takes the command lines that part 008's tasks (HicpParallel,
# EVMERIA, HRCO, HASM, HLINK) write, and writes the files the next step reads; it does not compile.
# hrtool.pl beside it carries a unit from source to program: the functions, globals and source
# lines evmeria finds become code words with their lines (hrco, hasm), placed by hlink into the
# hex and the .cof/.ccof, from which idb writes the debug file iDebugger (012) reads.
#   hicp    -sf<src.c> -df<o/n.I> [-E<o/n.err>]       -> n.I            ("#error" in a line: Error["file"] line : text)
#   evmeria -sf<o/n.I> -df<o/n.bk> -sy<o/n.symt>       -> n.bk, n.symt   ("EVMERIA_ERROR" in a line: Error[100] "file" line : text)
#   hrco    -cf<o/compiled.hrco> <o/n.bk>...           -> n.asm per unit, compiled.hrco
#   hasm    -sf<x.asm> -df<o/n.obj|o/n.hex> [-obj] [-lst<f>] -> n.obj, or n.hex and n.cof   (".error" in a line: error)
#   hlink   <o/n.obj>... /out<o/P.hex> [-ns] [-lst<f>] [-E<f>] [-map] -> P.hex, P.cof (-ns, assembler) or P.ccof, P.idb, [P.map], [lst]
#   idb     -coff<o/P.cof|ccof> [-rela<f>]             -> P.idb
#   HDASM   -ide /p<proc> [-ini<f>] <P.hex> <o/P dis.asm> -> "P dis.asm"
# Arguments arrive split as a shell splits them (Mono's Process does), so -sf"C:\a b.c" is -sfC:\a b.c.
set -u
tool="$1"; shift
pl() { perl "$(dirname "$(readlink -f "$0")")/hrtool.pl" "$@" || exit 1; }
die() { echo "$@" >&2; exit 1; }
out=""; src=""; syms=""; err=""; lst=""; cf=""; obj=0; ns=0; map=0; coff=""; pos=()
for a in "$@"; do
  case "$a" in
    -sf*) src="${a#-sf}" ;;
    -df*) out="${a#-df}" ;;
    -sy*) syms="${a#-sy}" ;;
    -cf*) cf="${a#-cf}" ;;
    -coff*) coff="${a#-coff}" ;;
    -ef*) err="${a#-ef}" ;;
    -E*) err="${a#-E}" ;;
    -lst*) lst="${a#-lst}" ;;
    -obj) obj=1 ;;
    -ns) ns=1 ;;
    -map*) [ "$a" = "-map" ] && map=1 ;;
    /out*) out="${a#/out}" ;;
    -ide|/p*|-ini*|-si*|-ui*|-i*|-dm*|-O*|/lp*|/sp*|/reserved*|/ramrsv*|-rela*|-*) ;;
    *) pos+=("$a") ;;
  esac
done
base() { local f="${1##*/}"; echo "${f%.*}"; }
first_match() { grep -n -m1 -- "$2" "$1" 2>/dev/null | cut -d: -f1; }
case "$tool" in
  hicp)
    [ -f "$src" ] || die "Error[\"$src\"] 0 : cannot open source file"
    if n=$(first_match "$src" '#error'); [ -n "$n" ]; then
      msg=$(sed -n "${n}p" "$src" | sed 's/.*#error *//')
      echo "Error[\"$src\"] $n : $msg" >&2
      [ -n "$err" ] && echo "$src($n): $msg" > "$err"
      exit 1
    fi
    { echo "# 1 \"$src\""; cat "$src"; } > "$out" ;;
  evmeria)
    [ -f "$src" ] || die "Error[1] \"$src\" 0 : cannot open input"
    if n=$(first_match "$src" 'EVMERIA_ERROR'); [ -n "$n" ]; then
      echo "Error[100] \"$src\" $n : EVMERIA_ERROR" >&2; exit 1
    fi
    pl evmeria "$src" "$out" "$syms" ;;
  hrco)
    [ ${#pos[@]} -gt 0 ] || die "Error[1] \"\" 0 : no units"
    : > "$cf"
    for u in "${pos[@]}"; do
      [ -f "$u" ] || die "Error[2] \"$u\" 0 : cannot open unit"
      n=$(base "$u"); d="${u%/*}"
      pl hrco "$u" "$d/$n.asm"
      echo "$u" >> "$cf"
    done ;;
  hasm)
    [ -f "$src" ] || { echo "Error[1] \"$src\" 0 : cannot open source file"; exit 1; }
    if n=$(first_match "$src" '\.error'); [ -n "$n" ]; then
      echo "Error[200] \"$src\" $n : .error directive"; exit 1
    fi
    [ -n "$lst" ] && cat "$src" > "$lst"
    if [ $obj = 1 ]; then
      pl obj "$src" "$out"
    else
      pl asmhex "$src" "$out" "${out%.*}.cof"
    fi
    echo "$(base "$src").asm: 0 errors, 0 warnings" ;;
  hlink)
    [ -n "$out" ] || die "Error: no /out file"
    for o in "${pos[@]}"; do [ -f "$o" ] || die "Error: cannot open object file $o"; done
    stem="${out%.*}"; cof="$stem.ccof"; [ $ns = 1 ] && cof="$stem.cof"
    pl hlink "$out" "$cof" "$([ $map = 1 ] && echo "$stem.map")" "${pos[@]}"
    # A tool chain with idb in its assembler folder links C programs with their debug file: 008 runs
    # that idb after hlink for assembler projects only.
    [ $ns = 0 ] && pl idb "$cof" "$stem.idb"
    [ -n "$lst" ] && printf '%s\n' "${pos[@]}" > "$lst"
    echo "hlink: ${#pos[@]} object(s) linked" ;;
  idb)
    [ -f "$coff" ] || die "idb: cannot open $coff"
    pl idb "$coff" "${coff%.*}.idb" ;;
  HDASM)
    [ ${#pos[@]} -ge 2 ] || die "HDASM: usage"
    [ -f "${pos[0]}" ] || die "HDASM: cannot open ${pos[0]}"
    { echo "; HDASM stand-in: disassembly of ${pos[0]}"; cat "${pos[0]}"; } > "${pos[1]}" ;;
  *) die "hrtool: unknown tool $tool" ;;
esac
exit 0
