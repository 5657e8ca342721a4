#!/usr/bin/perl
# Part of the stand-in for the HR 8-bit tool chain (see hrtool.sh): the steps that carry a unit
# from its C source to the linked program and its debug database, each writing the file the next
# reads. It does not compile C: evmeria finds the globals and functions of the preprocessed source
# and the source lines of each function body; hrco gives a function one NOP word at its head, one
# per statement line and a RET at its closing brace, each marked with its source line; hasm
# assembles one word a instruction (RET 0x0008, any other as NOP 0x0000: operands are not
# encoded); hlink places the code at word 0 (a C program after a one-word _STARTUP), the globals
# in RAM from 0x20, and writes the hex (little-endian words at byte address = word address * 2)
# and the .cof/.ccof text (SECTION, LINE, DATA records); idb turns that into the debug (IDB) file
# iDebugger (012) reads.
#   hrtool.pl evmeria <n.I> <n.bk> <n.symt>
#   hrtool.pl hrco <n.bk> <n.asm>
#   hrtool.pl obj <x.asm> <x.obj>
#   hrtool.pl hlink <P.hex> <P.cof|P.ccof> <P.map|""> <x.obj>...
#   hrtool.pl asmhex <x.asm> <x.hex> <x.cof>          (hasm without -obj: assemble and place)
#   hrtool.pl idb <P.cof|P.ccof> <P.idb>
use strict;
use warnings;

my ($step, @arg) = @ARGV;
my %steps = (evmeria => \&evmeria, hrco => \&hrco, obj => \&obj, hlink => \&hlink, asmhex => \&asmhex, idb => \&idb);
die "hrtool.pl: unknown step $step\n" unless $steps{$step};
$steps{$step}->(@arg);
exit 0;

sub lines_of { my ($f) = @_; open(my $h, '<', $f) or die "cannot open $f\n"; my @l = map { s/\r?\n$//r } <$h>; close $h; return @l; }
sub write_file { my ($f, @l) = @_; open(my $h, '>', $f) or die "cannot write $f\n"; print $h map { "$_\n" } @l; close $h; }

# Size in bytes of a C base type on the 8-bit chip.
sub type_size { my ($t) = @_; return $t =~ /char/ ? 1 : $t =~ /long|float/ ? 4 : 2; }

sub evmeria {
    my ($in, $bk, $symt) = @_;
    my ($file, $n, $depth, $func) = ('', 0, 0, undef);
    my (@out, @funcs);
    foreach my $l (lines_of($in)) {
        if ($l =~ /^#\s*(\d+)\s+"(.*)"/) { ($n, $file) = ($1 - 1, $2); push @out, "FILE $file"; next; }
        $n++;
        (my $code = $l) =~ s{//.*|/\*.*?\*/}{}g;
        next if $code =~ /^\s*#/;
        if ($depth == 0) {
            if ($code =~ /^\s*(?:[A-Za-z_]\w*[\s*]+)+([A-Za-z_]\w*)\s*\([^;{]*\)\s*(?:\{.*)?$/) {
                $func = $1; push @funcs, $1; push @out, "FUNC $1 $n";
            } elsif ($code =~ /^\s*((?:[A-Za-z_]\w*\s+)+)\**\s*([A-Za-z_]\w*)\s*(?:\[\s*(\d+)\s*\])?\s*(?:=[^;]*)?;/
                     && $code !~ /\(|^\s*(?:typedef|extern)\b/) {
                my ($type, $name, $dim) = ($1, $2, $3 || 0);
                $type =~ s/\b(?:static|volatile|const|register)\b//g; $type =~ s/\s+/ /g; $type =~ s/^ | $//g;
                $type = 'int' if $type eq '';
                push @out, "GLOBAL $name " . type_size($type) * ($dim || 1) . " $dim $type";
            }
        } elsif ($code =~ /[^{}\s]/) {
            push @out, "LINE $n";
        }
        $depth += () = $code =~ /\{/g;
        my $closes = () = $code =~ /\}/g;
        $depth -= $closes;
        if (defined $func && $depth <= 0 && $closes) { push @out, "END $n"; ($func, $depth) = (undef, 0); }
    }
    (my $unit = $bk) =~ s{.*[/\\]|\.[^.]*$}{}g;
    write_file($bk, "; evmeria stand-in: unit $unit", @out);
    write_file($symt, @funcs);
}

sub hrco {
    my ($bk, $asm) = @_;
    my @out;
    foreach (lines_of($bk)) {
        if (/^FILE (.*)/) { push @out, "\t.file \"$1\""; }
        elsif (/^GLOBAL (.*)/) { push @out, "\t.data $1"; }
        elsif (/^FUNC (\S+) (\d+)/) { push @out, "$1:", "\t.line $2", "\tNOP"; }
        elsif (/^LINE (\d+)/) { push @out, "\t.line $1", "\tNOP"; }
        elsif (/^END (\d+)/) { push @out, "\t.line $1", "\tRET"; }
    }
    (my $unit = $asm) =~ s{.*[/\\]|\.[^.]*$}{}g;
    write_file($asm, "; hrco stand-in: code of $unit", @out);
}

# The object of an assembler source: FILE, DATA, CODE <label>, WORD <line> <word> records. Without
# .file/.line the source is the .asm itself and each instruction's line is its own.
sub assemble {
    my ($src) = @_;
    my ($line, $n, $label) = (undef, 0, undef);
    my @src = lines_of($src);
    my @obj = ("HROBJ stand-in object of $src", grep({ /^\s*\.file\s/ } @src) ? () : "FILE $src");
    foreach my $l (@src) {
        $n++;
        (my $code = $l) =~ s/;.*//;
        if ($code =~ /^\s*\.file\s+"(.*)"/) { push @obj, "FILE $1"; next; }
        if ($code =~ /^\s*\.line\s+(\d+)/) { $line = $1; next; }
        if ($code =~ /^\s*\.data\s+(.*)/) { push @obj, "DATA $1"; next; }
        if ($code =~ s/^([A-Za-z_]\w*):\s*//) { $label = $1; push @obj, "CODE $label"; }
        next unless $code =~ /^\s*([A-Za-z_]\w*)/;
        my $op = uc $1;
        next if $op =~ /^(?:ORG|END|EQU|INCLUDE|PROCESSOR|SECTION)$/ || $code =~ /^\s*\./;
        unless (defined $label) { ($label = $src) =~ s{.*[/\\]|\.[^.]*$}{}g; push @obj, "CODE $label"; }
        push @obj, sprintf("WORD %d %04X", defined $line ? $line : $n, $op eq 'RET' ? 0x0008 : 0x0000);
    }
    return @obj;
}

sub obj { my ($src, $out) = @_; write_file($out, assemble($src)); }

# Places the objects' code and data; writes the hex, the .cof/.ccof and the map.
sub place {
    my ($hex, $cof, $map, $startup, @objs) = @_;
    my (@words, @cof, @map);
    my $ram = 0x20;
    push @cof, "HRCOF stand-in of $hex";
    if ($startup && grep { grep { $_ eq 'CODE main' } @$_ } @objs) { push @words, 0x0000; push @cof, "SECTION _STARTUP 0 2 -"; }
    foreach my $o (@objs) {
        my ($file, @sec) = ('-');
        my $close = sub { return unless @sec; my ($name, $at, @l) = @sec; push @cof, sprintf("SECTION %s %d %d %s", $name, $at, 2 * (@words - $at), $file), @l; @sec = (); };
        foreach (@$o) {
            if (/^FILE (.*)/) { $close->(); $file = $1; }
            elsif (/^DATA (\S+) (\d+) (.*)/) { push @cof, "DATA $1 $ram $2 $3"; push @map, sprintf("%-24s RAM 0x%04X %d", $1, $ram, $2); $ram += $2; }
            elsif (/^CODE (\S+)/) { $close->(); @sec = ($1, scalar @words); push @map, sprintf("%-24s ROM 0x%04X", $1, scalar @words); }
            elsif (/^WORD (\d+) (\w+)/) { push @sec, "LINE $1 " . scalar @words; push @words, hex $2; }
        }
        $close->();
    }
    my @hex;
    my @bytes = map { ($_ & 0xFF, $_ >> 8) } @words;
    for (my $at = 0; $at < @bytes; $at += 16) {
        my @rec = (scalar(@bytes) - $at > 16 ? 16 : scalar(@bytes) - $at, $at >> 8, $at & 0xFF, 0);
        push @rec, @bytes[$at .. $at + $rec[0] - 1];
        my $sum = 0; $sum += $_ foreach @rec;
        push @hex, ':' . join('', map { sprintf '%02X', $_ } @rec, (-$sum) & 0xFF);
    }
    write_file($hex, @hex, ':00000001FF');
    write_file($cof, @cof);
    write_file($map, @map) if $map ne '';
}

sub hlink {
    my ($hex, $cof, $map, @objs) = @_;
    place($hex, $cof, $map, $cof =~ /\.ccof$/i ? 1 : 0, map { [lines_of($_)] } @objs);
}

sub asmhex { my ($src, $hex, $cof) = @_; place($hex, $cof, '', 0, [assemble($src)]); }

# The IDB layout of DebugInfo (012): 4-byte little-endian numbers; header (magic, file type 1 C /
# 2 assembler, version, start offset, string-table offset, main bucket), then the type, section
# (with its symbols and lines) and bucket tables, each a count and its records, and the string
# table (count, then key and length-prefixed text). Records are named by nonzero pointers.
# Version 1 (012's OLD_VERSION): 4-byte floats, as hlink places them; locals relative to SPB (the
# stand-in has none); 012 works each bucket's end out from its lines, as written here.
sub idb {
    my ($cof, $out) = @_;
    my $c = $cof =~ /\.ccof$/i;
    my (@sections, @data, %strings, @strings);
    foreach (lines_of($cof)) {
        if (/^SECTION (\S+) (\d+) (\d+) (.*)/) { push @sections, { name => $1, at => $2, size => $3, file => $4, lines => [] }; }
        elsif (/^LINE (\d+) (\d+)/) { push @{ $sections[-1]{lines} }, [$1, $2]; }
        elsif (/^DATA (\S+) (\d+) (\d+) (\d+) (.*)/) { push @data, { name => $1, at => $2, size => $3, dim => $4, type => $5 }; }
    }
    my $str = sub { my ($s) = @_; $strings{$s} //= do { push @strings, $s; scalar @strings }; return $strings{$s}; };
    my $i32 = sub { return pack('l<*', @_); };

    # Types: one per base type, and one per array of it.
    my %kinds = (char => 2, int => 4, long => 5, float => 6, 'unsigned char' => 12, 'unsigned int' => 14, 'unsigned long' => 15, unsigned => 14, short => 4);
    my %type;
    my ($types, $ntypes) = ('', 0);
    my $new_type = sub {
        my ($key, $name, $kind, $size, $dim, $child) = @_;
        return $type{$key} //= do { $types .= $i32->(0x1001 + $ntypes, $str->($name), $kind, $size, $dim, 0, 0, $child) . "\0"; 0x1001 + $ntypes++ };
    };
    my $type_of = sub {
        my ($name, $dim, $size) = @_;
        my $kind = $kinds{$name} // 4;
        my $base = $new_type->($name, $name, $kind, type_size($name), 0, 0);
        return $dim ? $new_type->("$name\[$dim\]", '', 48 | $kind, $size, $dim, $base) : $base;
    };

    # Buckets (C): the module (globals), one a file, one a function (its section and lines).
    my (@buckets, %file_bucket, $main);
    my $module = { ptr => 0x5001, id => -1, start => 0, end => 100000, file => '', parent => 0, children => [], syms => [], lines => [], section => 0, func => '' };
    my ($nline, $nsym, $nsec) = (0, 0, 0);
    my $sections = $i32->(scalar @sections);
    my @syms = map { [0x3001 + $nsym++, $_] } @data;
    foreach my $s (@sections) {
        my $sptr = 0x2001 + $nsec++;
        my @lines = map { [0x4001 + $nline++, @$_] } @{ $s->{lines} };
        my $bptr = 0;
        if ($c && @lines) {
            my $fb = $file_bucket{ $s->{file} } //= do {
                my $bk = { ptr => 0x5002 + @buckets, id => -2, start => 1, end => 0, file => $s->{file}, parent => 0x5001, children => [], syms => [], lines => [], section => 0, func => '' };
                push @buckets, $bk; push @{ $module->{children} }, $bk->{ptr}; $module->{file} ||= $s->{file}; $bk;
            };
            my @n = sort { $a <=> $b } map { $_->[1] } @lines;
            my $bk = { ptr => 0x5002 + @buckets, id => scalar(@buckets) + 1, start => $n[0], end => $n[-1], file => $s->{file}, parent => $fb->{ptr},
                      children => [], syms => [], lines => [map { $_->[0] } @lines], section => $sptr, func => $s->{name} };
            push @buckets, $bk; push @{ $fb->{children} }, $bk->{ptr};
            $fb->{end} = $n[-1] if $n[-1] > $fb->{end};
            $main = $bk->{ptr} if lc $s->{name} eq 'main';
            $bptr = $bk->{ptr};
        }
        my @own = $nsec == 1 && $c ? @syms : ();
        $sections .= $i32->($sptr, $str->($s->{name}), $s->{at}, $s->{size}, $bptr, scalar @own);
        $sections .= $i32->($_->[0], $str->($_->[1]{name}), $_->[1]{at}, 0, $type_of->($_->[1]{type}, $_->[1]{dim}, $_->[1]{size}), 0x5001) foreach @own;
        $sections .= $i32->(scalar @lines);
        $sections .= $i32->($_->[0], $_->[1], $_->[2], $str->($s->{file})) foreach @lines;
    }
    $module->{syms} = [map { $_->[0] } @syms];
    unshift @buckets, $module if $c;
    my $buckets = $i32->(scalar @buckets);
    foreach my $bk (@buckets) {
        $buckets .= $i32->($bk->{ptr}, $bk->{id}, $bk->{start}, $bk->{end}, $bk->{section}, $bk->{parent},
            scalar @{ $bk->{children} }, @{ $bk->{children} }, scalar @{ $bk->{syms} }, @{ $bk->{syms} },
            $str->($bk->{file}), $str->($bk->{func}), scalar @{ $bk->{lines} }, @{ $bk->{lines} });
    }
    my $body = $i32->($ntypes) . $types . $sections . $buckets;
    my $table = $i32->(scalar @strings) . join('', map { $i32->($_ + 1, length $strings[$_]) . $strings[$_] } 0 .. $#strings);
    open(my $h, '>:raw', $out) or die "cannot write $out\n";
    print $h $i32->(0x12344321, $c ? 1 : 2, 1, 0, 24 + length $body, $main // 0), $body, $table;
    close $h;
}
