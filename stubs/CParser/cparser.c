/*
 * Stand-in for the two native C parser DLLs that 013 (IXBEREX.EvnoDex) binds through ParserHelper
 * and ParserHelper32 (ParserBase's wrappers). Built by CParser.targets as libParser.so and, with
 * -DWHOLE_TEXT_MEMBERS, as libParser32.so (the 32-bit parser gets the whole text and the caret in
 * GetMemberList; the other gets the line up to the caret and the enclosing brace).
 *
 * It parses a plain subset of C: #include, #define, typedefs, struct/union/enum bodies, global and
 * block-local declarations, function prototypes and definitions with their parameters, and every
 * identifier use. Only the calls the language service makes are here: SetFilename/SetText/ParseAll,
 * the four *FromBuf lists, GetFuncCount/GetFuncList/GetParaList (method tips, dropdown), GetVarCount/
 * GetVarList (member list), GetMemberList ('.' and '->'), GetSymDef (quick info, go to definition),
 * GetSymRefCount/GetSymRefList (find all references), GetIncludedFileCount/GetIncludedFileList
 * (open header), SIDtoString, SetMode and Clear. Rows and columns are 1-based; names, types and
 * paths are returned as string ids. Global names are looked up in the file, its headers, then the
 * files of the project list (SetProjectFilesFromBuf). Conditional compilation is not evaluated, so
 * the predefined macro list (SetPreMarcoFromBuf) is kept but not read.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

typedef struct { int FileSID, Row, Col; } PosInfo;
typedef struct { int NameSID, RetType, ParaCount; PosInfo Start, End; } FuncSym;
typedef struct { int NameSID, SymType; PosInfo Pos; } SymInfo;

#define PUSH(a, n, cap, v) do { if ((n) == (cap)) { (cap) = (cap) ? (cap) * 2 : 16; (a) = realloc((a), (cap) * sizeof *(a)); } (a)[(n)++] = (v); } while (0)

/* ---- string ids: stable for the life of the library (the caller caches them) ---- */
static char **strs; static int nstrs, cstrs;
static int sid(const char *s)
{
    int i;
    for (i = 0; i < nstrs; i++) if (strcmp(strs[i], s) == 0) return i;
    PUSH(strs, nstrs, cstrs, strdup(s));
    return nstrs - 1;
}
static int sidn(const char *s, int n) { char b[512]; if (n > 511) n = 511; memcpy(b, s, n); b[n] = 0; return sid(b); }
static const char *str(int id) { return id >= 0 && id < nstrs ? strs[id] : ""; }

/* ---- settings pushed by the language service ---- */
typedef struct { char **v; int n; } List;
static List sys_paths, user_paths, project_files, macros;
static char *cur_file, *cur_text;
static int mode = 1;

static void set_list(List *l, const unsigned char *buf, int len)
{
    int i, count, p = 2;
    for (i = 0; i < l->n; i++) free(l->v[i]);
    free(l->v); l->v = NULL; l->n = 0;
    if (len < 2) return;
    count = buf[0] | buf[1] << 8;
    l->v = calloc(count ? count : 1, sizeof(char *));
    for (i = 0; i < count && p + 2 <= len; i++) {
        int n = buf[p] | buf[p + 1] << 8;
        if (p + 2 + n > len) break;
        l->v[l->n] = malloc(n + 1);
        memcpy(l->v[l->n], buf + p + 2, n); l->v[l->n][n] = 0;
        l->n++; p += 2 + n;
    }
}

/* ---- tokens ---- */
enum { T_ID, T_NUM, T_STR, T_PUNCT };
typedef struct { int type, off, len, row, col; } Tok;

/* ---- parsed files ---- */
enum { K_VAR = 1, K_PARAM, K_FUNC, K_PROTO, K_MACRO, K_TYPEDEF, K_TAG, K_MEMBER, K_ENUMC };
typedef struct { int name, type, kind, row, col, block, owner, ext; } Sym;
typedef struct { int srow, scol, erow, ecol; } Block;
typedef struct { int name, row, col, tok; } Ref;
typedef struct { int name, angle, row, col, path; } Inc;
typedef struct { int name, ret, srow, scol, erow, ecol, def, p0, np; } Func;
typedef struct {
    int path; char *text;
    Tok *toks; int ntoks, ctoks;
    Sym *syms; int nsyms, csyms;
    Block *blocks; int nblocks, cblocks;
    Ref *refs; int nrefs, crefs;
    Inc *incs; int nincs, cincs;
    Func *funcs; int nfuncs, cfuncs;
} File;
static File **files; static int nfiles, cfiles;
static int anon;

static void free_file(File *f)
{
    free(f->text); free(f->toks); free(f->syms); free(f->blocks); free(f->refs); free(f->incs); free(f->funcs); free(f);
}
static File *find_file(int path) { int i; for (i = 0; i < nfiles; i++) if (files[i]->path == path) return files[i]; return NULL; }

static const char *keywords[] = { "auto", "break", "case", "char", "const", "continue", "default", "do", "double",
    "else", "enum", "extern", "float", "for", "goto", "if", "int", "long", "register", "return", "short", "signed",
    "sizeof", "static", "struct", "switch", "typedef", "union", "unsigned", "void", "volatile", "while", "inline", NULL };
static const char *base_types[] = { "void", "char", "short", "int", "long", "float", "double", "signed", "unsigned", "_Bool", NULL };
static const char *qualifiers[] = { "const", "volatile", "static", "extern", "register", "auto", "inline", "typedef", NULL };
static int in_set(const char **set, const char *s, int n)
{
    for (; *set; set++) if ((int)strlen(*set) == n && strncmp(*set, s, n) == 0) return 1;
    return 0;
}

/* Splits text into tokens; in file mode it also handles the preprocessor lines. */
static void parse_file(const char *path, const char *text, int depth);
static void tokenize(File *f, const char *t, int file_mode, int depth)
{
    int i = 0, row = 1, col = 1, line_start = 1, n = (int)strlen(t);
#define ADV() do { if (t[i] == '\n') { row++; col = 1; line_start = 1; } else if (((unsigned char)t[i] & 0xC0) != 0x80) col++; i++; } while (0)
    while (i < n) {
        char c = t[i];
        if (c == '\n' || isspace((unsigned char)c)) { ADV(); continue; }
        if (c == '/' && t[i + 1] == '/') { while (i < n && t[i] != '\n') ADV(); continue; }
        if (c == '/' && t[i + 1] == '*') { ADV(); ADV(); while (i < n && !(t[i] == '*' && t[i + 1] == '/')) ADV(); if (i < n) { ADV(); ADV(); } continue; }
        if (c == '#' && line_start && file_mode) {
            int hrow = row, hcol = col, w, wl;
            ADV();
            while (i < n && (t[i] == ' ' || t[i] == '\t')) ADV();
            w = i; while (i < n && isalpha((unsigned char)t[i])) ADV(); wl = i - w;
            if (wl == 7 && strncmp(t + w, "include", 7) == 0) {
                while (i < n && (t[i] == ' ' || t[i] == '\t')) ADV();
                if (t[i] == '<' || t[i] == '"') {
                    char close = t[i] == '<' ? '>' : '"';
                    Inc inc; int s;
                    inc.angle = close == '>'; inc.row = hrow; inc.col = hcol; inc.path = -1;
                    ADV(); s = i;
                    while (i < n && t[i] != close && t[i] != '\n') ADV();
                    inc.name = sidn(t + s, i - s);
                    PUSH(f->incs, f->nincs, f->cincs, inc);
                }
            } else if (wl == 6 && strncmp(t + w, "define", 6) == 0) {
                while (i < n && (t[i] == ' ' || t[i] == '\t')) ADV();
                if (isalpha((unsigned char)t[i]) || t[i] == '_') {
                    Sym s; int e = i, ls = w - 1, le;
                    while (ls > 0 && t[ls - 1] != '\n') ls--;
                    for (le = i; le < n && t[le] != '\n'; le++) ;
                    while (e < n && (isalnum((unsigned char)t[e]) || t[e] == '_')) e++;
                    memset(&s, 0, sizeof s);
                    s.name = sidn(t + i, e - i); s.type = sidn(t + ls, le - ls); s.kind = K_MACRO;
                    s.row = row; s.col = col; s.block = -1;
                    PUSH(f->syms, f->nsyms, f->csyms, s);
                }
            }
            /* The rest of the directive (continued lines too) is scanned for identifier uses. */
            line_start = 0;
            while (i < n && t[i] != '\n') {
                if (t[i] == '\\' && t[i + 1] == '\n') { ADV(); ADV(); continue; }
                if (isalpha((unsigned char)t[i]) || t[i] == '_') {
                    Ref r; int s = i, rcol = col;
                    while (i < n && (isalnum((unsigned char)t[i]) || t[i] == '_')) ADV();
                    if (wl != 7 || strncmp(t + w, "include", 7) != 0) {
                        r.name = sidn(t + s, i - s); r.row = row; r.col = rcol; r.tok = -1;
                        PUSH(f->refs, f->nrefs, f->crefs, r);
                    }
                    continue;
                }
                ADV();
            }
            continue;
        }
        line_start = 0;
        {
            Tok k; k.off = i; k.row = row; k.col = col;
            if (isalpha((unsigned char)c) || c == '_') {
                k.type = T_ID; while (i < n && (isalnum((unsigned char)t[i]) || t[i] == '_')) ADV();
            } else if (isdigit((unsigned char)c)) {
                k.type = T_NUM; while (i < n && (isalnum((unsigned char)t[i]) || t[i] == '.')) ADV();
            } else if (c == '"' || c == '\'') {
                k.type = T_STR; ADV();
                while (i < n && t[i] != c && t[i] != '\n') { if (t[i] == '\\') ADV(); ADV(); }
                if (i < n && t[i] == c) ADV();
            } else {
                k.type = T_PUNCT;
                if (c == '-' && t[i + 1] == '>') ADV();
                else if (c == '.' && t[i + 1] == '.' && t[i + 2] == '.') { ADV(); ADV(); }
                ADV();
            }
            k.len = i - k.off;
            PUSH(f->toks, f->ntoks, f->ctoks, k);
        }
    }
#undef ADV
}

/* ---- declarations ---- */
#define TK(i) (f->toks[i])
#define IS(i, s) ((i) < f->ntoks && TK(i).len == (int)strlen(s) && strncmp(f->text + TK(i).off, s, TK(i).len) == 0)
#define ISID(i) ((i) < f->ntoks && TK(i).type == T_ID)

static int is_typedef_name(int name)
{
    int i, j;
    for (i = 0; i < nfiles; i++)
        for (j = 0; j < files[i]->nsyms; j++)
            if (files[i]->syms[j].kind == K_TYPEDEF && files[i]->syms[j].name == name) return 1;
    return 0;
}
static int tok_sid(File *f, int i) { return sidn(f->text + TK(i).off, TK(i).len); }
static int is_type_start(File *f, int i)
{
    if (!ISID(i)) return 0;
    if (in_set(base_types, f->text + TK(i).off, TK(i).len) || in_set(qualifiers, f->text + TK(i).off, TK(i).len)
        || IS(i, "struct") || IS(i, "union") || IS(i, "enum")) return 1;
    return is_typedef_name(tok_sid(f, i)) && (ISID(i + 1) || IS(i + 1, "*"));
}
/* Skips a bracketed group starting at i (one of ( [ {), returning the index after its closer. */
static int skip_group(File *f, int i)
{
    int depth = 0;
    for (; i < f->ntoks; i++) {
        if (IS(i, "(") || IS(i, "[") || IS(i, "{")) depth++;
        else if (IS(i, ")") || IS(i, "]") || IS(i, "}")) { if (--depth == 0) return i + 1; }
    }
    return i;
}
static Sym mksym(int name, int type, int kind, int row, int col, int block, int owner)
{
    Sym s; s.name = name; s.type = type; s.kind = kind; s.row = row; s.col = col; s.block = block; s.owner = owner; s.ext = 0;
    return s;
}
static int parse_scope(File *f, int i, int block, int owner);

/* One declaration (specifiers, then declarators up to ';'). Returns the index after it. */
static int parse_decl(File *f, int i, int block, int owner)
{
    char base[256] = "", buf[300];
    int start = i, is_typedef = 0, is_extern = 0;
    while (ISID(i) && in_set(qualifiers, f->text + TK(i).off, TK(i).len)) {
        if (IS(i, "typedef")) is_typedef = 1;
        if (IS(i, "extern")) is_extern = 1;
        i++;
    }
    if (IS(i, "struct") || IS(i, "union") || IS(i, "enum")) {
        int is_enum = IS(i, "enum"), tag;
        const char *kw = IS(i, "union") ? "union" : is_enum ? "enum" : "struct";
        i++;
        if (ISID(i)) { tag = tok_sid(f, i); i++; }
        else { snprintf(buf, sizeof buf, "<anon%d>", ++anon); tag = sid(buf); }
        snprintf(base, sizeof base, "%s %s", kw, str(tag));
        if (IS(i, "{")) {
            if (ISID(i - 1)) PUSH(f->syms, f->nsyms, f->csyms, mksym(tag, sid(base), K_TAG, TK(i - 1).row, TK(i - 1).col, block, 0));
            if (is_enum) {
                i++;
                while (i < f->ntoks && !IS(i, "}")) {
                    if (ISID(i)) PUSH(f->syms, f->nsyms, f->csyms, mksym(tok_sid(f, i), sid(base), K_ENUMC, TK(i).row, TK(i).col, block, 0));
                    while (i < f->ntoks && !IS(i, ",") && !IS(i, "}")) i++;
                    if (IS(i, ",")) i++;
                }
                i++;
            } else {
                i++;
                while (i < f->ntoks && !IS(i, "}")) {
                    int j = i;
                    i = is_type_start(f, i) ? parse_decl(f, i, block, tag) : i + 1;
                    if (i == j) i++;
                }
                i++;
            }
        }
    } else {
        while (ISID(i) && (in_set(base_types, f->text + TK(i).off, TK(i).len) || in_set(qualifiers, f->text + TK(i).off, TK(i).len))) {
            if (!in_set(qualifiers, f->text + TK(i).off, TK(i).len))
                snprintf(base + strlen(base), sizeof base - strlen(base), "%s%.*s", base[0] ? " " : "", TK(i).len, f->text + TK(i).off);
            i++;
        }
        if (!base[0] && ISID(i)) { snprintf(base, sizeof base, "%.*s", TK(i).len, f->text + TK(i).off); i++; }
    }
    /* declarators */
    while (i < f->ntoks) {
        int stars = 0, name, nrow, ncol, funcptr = 0;
        while (IS(i, "*") || IS(i, "const") || IS(i, "volatile")) { if (IS(i, "*")) stars++; i++; }
        if (IS(i, "(") && IS(i + 1, "*") && ISID(i + 2)) { funcptr = 1; i += 2; }
        if (!ISID(i)) break;
        name = tok_sid(f, i); nrow = TK(i).row; ncol = TK(i).col; i++;
        if (funcptr) { if (IS(i, ")")) i++; if (IS(i, "(")) i = skip_group(f, i); }
        snprintf(buf, sizeof buf, "%s%s%.*s%s", base, stars ? " " : "", stars, "**********", funcptr ? " (*)()" : "");
        if (IS(i, "(") && !funcptr) {
            /* function declarator: parameters first, as PARAM symbols of the body block (if any) */
            Func fn; int ret = sid(buf), p0 = f->nsyms, body;
            char pbase[256];
            i++;
            while (i < f->ntoks && !IS(i, ")")) {
                int pstars = 0, ids[32], nid = 0, j, pname = -1, k;
                pbase[0] = 0;
                for (j = i; j < f->ntoks && !IS(j, ",") && !IS(j, ")"); j++) {
                    if (IS(j, "[") || IS(j, "(")) { j = skip_group(f, j) - 1; continue; }
                    if (IS(j, "*")) pstars++;
                    else if (ISID(j) && !in_set(qualifiers, f->text + TK(j).off, TK(j).len) && nid < 32) ids[nid++] = j;
                }
                /* the last word names the parameter unless it is still part of the type */
                if (nid >= 2 && !in_set(base_types, f->text + TK(ids[nid - 1]).off, TK(ids[nid - 1]).len)
                    && !IS(ids[nid - 2], "struct") && !IS(ids[nid - 2], "union") && !IS(ids[nid - 2], "enum"))
                    pname = ids[--nid];
                for (k = 0; k < nid; k++)
                    snprintf(pbase + strlen(pbase), sizeof pbase - strlen(pbase), "%s%.*s", k ? " " : "", TK(ids[k]).len, f->text + TK(ids[k]).off);
                if (pname >= 0 || (pbase[0] && strcmp(pbase, "void") != 0)) {
                    snprintf(buf, sizeof buf, "%s%s%.*s", pbase, pstars ? " " : "", pstars, "**********");
                    PUSH(f->syms, f->nsyms, f->csyms, mksym(pname >= 0 ? tok_sid(f, pname) : sid(""), sid(buf), K_PARAM,
                        pname >= 0 ? TK(pname).row : 0, pname >= 0 ? TK(pname).col : 0, -2, 0));
                }
                i = j; if (IS(i, ",")) i++;
            }
            i++;
            fn.name = name; fn.ret = ret; fn.srow = TK(start).row; fn.scol = TK(start).col;
            fn.p0 = p0; fn.np = f->nsyms - p0;
            if (IS(i, "{") && block == -1 && !owner) {
                Block b; b.srow = TK(i).row; b.scol = TK(i).col; b.erow = b.ecol = 1 << 30;
                PUSH(f->blocks, f->nblocks, f->cblocks, b);
                body = f->nblocks - 1;
                for (; p0 < f->nsyms; p0++) f->syms[p0].block = body;
                PUSH(f->syms, f->nsyms, f->csyms, mksym(name, ret, K_FUNC, nrow, ncol, -1, 0));
                i = parse_scope(f, i + 1, body, 0);
                fn.erow = f->blocks[body].erow; fn.ecol = f->blocks[body].ecol; fn.def = 1;
                PUSH(f->funcs, f->nfuncs, f->cfuncs, fn);
                return i;
            }
            for (; p0 < f->nsyms; p0++) f->syms[p0].block = -3;   /* prototype parameters: no scope */
            PUSH(f->syms, f->nsyms, f->csyms, mksym(name, ret, K_PROTO, nrow, ncol, block, 0));
            fn.erow = i < f->ntoks ? TK(i).row : fn.srow; fn.ecol = i < f->ntoks ? TK(i).col : fn.scol; fn.def = 0;
            if (block == -1) PUSH(f->funcs, f->nfuncs, f->cfuncs, fn);
        } else {
            Sym s;
            while (IS(i, "[")) i = skip_group(f, i);
            s = mksym(name, sid(buf), is_typedef ? K_TYPEDEF : owner ? K_MEMBER : K_VAR, nrow, ncol, block, owner);
            s.ext = is_extern;
            PUSH(f->syms, f->nsyms, f->csyms, s);
            if (IS(i, ":")) i += 2;   /* bit field */
            if (IS(i, "=")) {
                i++;
                while (i < f->ntoks && !IS(i, ",") && !IS(i, ";") && !IS(i, "}"))
                    i = (IS(i, "(") || IS(i, "{") || IS(i, "[")) ? skip_group(f, i) : i + 1;
            }
        }
        if (IS(i, ",")) { i++; continue; }
        break;
    }
    while (i < f->ntoks && !IS(i, ";") && !IS(i, "}") && !IS(i, "{")) i++;
    if (IS(i, ";")) i++;
    return i;
}

/* Statements of one block up to its '}' (recorded as the block's end); returns the index after it. */
static int parse_scope(File *f, int i, int block, int owner)
{
    int stmt_start = 1;
    while (i < f->ntoks) {
        if (IS(i, "}")) {
            if (block >= 0) { f->blocks[block].erow = TK(i).row; f->blocks[block].ecol = TK(i).col; return i + 1; }
            i++; continue;
        }
        if (IS(i, "{")) {
            Block b; b.srow = TK(i).row; b.scol = TK(i).col; b.erow = b.ecol = 1 << 30;
            PUSH(f->blocks, f->nblocks, f->cblocks, b);
            i = parse_scope(f, i + 1, f->nblocks - 1, owner);
            stmt_start = 1; continue;
        }
        if (stmt_start && is_type_start(f, i)) { i = parse_decl(f, i, block, owner); stmt_start = 1; continue; }
        if (IS(i, "(")) { i = skip_group(f, i); stmt_start = 0; continue; }
        stmt_start = IS(i, ";") || IS(i, ":");
        i++;
    }
    return i;
}

/* ---- include resolution ---- */
static int exists(const char *p) { FILE *x = fopen(p, "r"); if (x) fclose(x); return x != NULL; }
static void join(char *out, int size, const char *dir, const char *name)
{
    char *p;
    int n = (int)strlen(dir);
    snprintf(out, size, "%s%s%s", dir, n && (dir[n - 1] == '/' || dir[n - 1] == '\\') ? "" : "/", name);
    for (p = out; *p; p++) if (*p == '\\') *p = '/';
}
/* Candidate paths of an include, in search order: the file's folder, then the user paths for
   "..." includes, then the system paths. Only files that exist are returned. */
static int include_candidates(const char *from, const Inc *inc, int *out, int max)
{
    char dir[4096], path[4096];
    const char *slash = strrchr(from, '/'), *bs = strrchr(from, '\\');
    int n = 0, i, j;
    if (bs > slash) slash = bs;
    snprintf(dir, sizeof dir, "%.*s", slash ? (int)(slash - from) : 0, from);
    for (i = 0; i < 3; i++) {
        List *l = i == 1 ? (inc->angle ? NULL : &user_paths) : i == 2 ? &sys_paths : NULL;
        int cnt = i == 0 ? 1 : l ? l->n : 0;
        for (j = 0; j < cnt && n < max; j++) {
            int id, k, dup = 0;
            join(path, sizeof path, i == 0 ? dir : l->v[j], str(inc->name));
            if (!exists(path)) continue;
            id = sid(path);
            for (k = 0; k < n; k++) dup |= out[k] == id;
            if (!dup) out[n++] = id;
        }
    }
    return n;
}

static char *read_file(const char *path)
{
    FILE *fp = fopen(path, "rb");
    long n; char *t;
    if (!fp) return NULL;
    fseek(fp, 0, SEEK_END); n = ftell(fp); fseek(fp, 0, SEEK_SET);
    t = malloc(n + 1);
    n = (long)fread(t, 1, n, fp); t[n] = 0;
    fclose(fp);
    return t;
}

static void parse_file(const char *path, const char *text, int depth)
{
    File *f = calloc(1, sizeof *f);
    int i, id = sid(path);
    for (i = 0; i < nfiles; i++)
        if (files[i]->path == id) { free_file(files[i]); files[i] = files[--nfiles]; break; }
    f->path = id; f->text = strdup(text);
    PUSH(files, nfiles, cfiles, f);
    tokenize(f, f->text, 1, depth);
    /* headers first, so their typedef names are known to the declarations below */
    for (i = 0; i < f->nincs; i++) {
        int cand[1];
        if (include_candidates(path, &f->incs[i], cand, 1) == 1) {
            f->incs[i].path = cand[0];
            if (depth < 8 && !find_file(cand[0])) {
                char *t = read_file(str(cand[0]));
                if (t) { parse_file(str(cand[0]), t, depth + 1); free(t); f = find_file(id); }
            }
        }
    }
    parse_scope(f, 0, -1, 0);
    for (i = 0; i < f->ntoks; i++)
        if (TK(i).type == T_ID && !in_set(keywords, f->text + TK(i).off, TK(i).len)) {
            Ref r; r.name = tok_sid(f, i); r.row = TK(i).row; r.col = TK(i).col; r.tok = i;
            PUSH(f->refs, f->nrefs, f->crefs, r);
        }
}

/* ---- lookups ---- */
typedef struct { File *f; Sym *s; } Hit;

/* Files visible from f: itself, then its includes (depth first), then every other parsed file. */
static int visible_files(File *f, File **out, int n, int max)
{
    int i, k;
    for (k = 0; k < n; k++) if (out[k] == f) return n;
    if (n < max) out[n++] = f;
    for (i = 0; i < f->nincs; i++) {
        File *h = f->incs[i].path >= 0 ? find_file(f->incs[i].path) : NULL;
        if (h) n = visible_files(h, out, n, max);
    }
    return n;
}
static int in_block(File *f, int b, int row, int col)
{
    Block *k;
    if (b < 0) return 0;
    k = &f->blocks[b];
    return (row > k->srow || (row == k->srow && col >= k->scol)) && (row < k->erow || (row == k->erow && col <= k->ecol));
}
static int rank(Sym *s)
{
    switch (s->kind) {
    case K_FUNC: return 6;
    case K_VAR: return s->ext ? 2 : 5;
    case K_MACRO: case K_TYPEDEF: case K_ENUMC: return 5;
    case K_TAG: return 3;
    case K_PROTO: return 2;
    default: return 0;
    }
}
/* A file of the current project (every parsed file while no project list is set). */
static int in_project(File *f)
{
    int i;
    for (i = 0; i < project_files.n; i++)
        if (strcmp(project_files.v[i], str(f->path)) == 0) return 1;
    return project_files.n == 0;
}
/* The files whose globals f can see: f, its headers, then the project's files and their headers. */
static int scope_files(File *f, File **vis, int max)
{
    int i, nv = visible_files(f, vis, 0, max);
    for (i = 0; i < nfiles; i++)
        if (in_project(files[i])) nv = visible_files(files[i], vis, nv, max);
    return nv;
}

/* The declaration a name at (row, col) of f refers to: the innermost local or parameter, else
   the best global one (a definition before a declaration), searching f, its headers, then the rest. */
static Hit lookup(File *f, int name, int row, int col)
{
    Hit best = { NULL, NULL };
    File *vis[256];
    int i, j, nv, best_rank = 0, best_block = -1;
    for (j = 0; j < f->nsyms; j++) {
        Sym *s = &f->syms[j];
        if (s->name == name && s->kind != K_MEMBER && s->block >= 0 && in_block(f, s->block, row, col)
            && (best_block < 0 || s->block > best_block)) { best.f = f; best.s = s; best_block = s->block; }
    }
    if (best.s) return best;
    nv = scope_files(f, vis, 256);
    for (i = 0; i < nv; i++)
        for (j = 0; j < vis[i]->nsyms; j++) {
            Sym *s = &vis[i]->syms[j];
            if (s->name == name && s->block == -1 && s->kind != K_MEMBER && rank(s) > best_rank) { best.f = vis[i]; best.s = s; best_rank = rank(s); }
        }
    return best;
}

/* The struct/union tag a type string names, following typedefs. */
static int struct_of(const char *type, int depth)
{
    char w[256]; const char *p = type; int n, tag = -1;
    while (*p && depth < 8) {
        while (*p == ' ' || *p == '*') p++;
        n = 0; while (p[n] && p[n] != ' ' && p[n] != '*') n++;
        if (!n) break;
        snprintf(w, sizeof w, "%.*s", n, p); p += n;
        if (!strcmp(w, "const") || !strcmp(w, "volatile")) continue;
        if (!strcmp(w, "struct") || !strcmp(w, "union")) {
            while (*p == ' ') p++;
            n = 0; while (p[n] && p[n] != ' ' && p[n] != '*') n++;
            snprintf(w, sizeof w, "%.*s", n, p);
            return sid(w);
        }
        {
            int i, j, id = sid(w);
            for (i = 0; i < nfiles && tag < 0; i++)
                for (j = 0; j < files[i]->nsyms; j++)
                    if (files[i]->syms[j].kind == K_TYPEDEF && files[i]->syms[j].name == id) { tag = struct_of(str(files[i]->syms[j].type), depth + 1); break; }
        }
        return tag;
    }
    return tag;
}
static Hit member(int tag, int name)
{
    Hit h = { NULL, NULL };
    int i, j;
    for (i = 0; i < nfiles; i++)
        for (j = 0; j < files[i]->nsyms; j++)
            if (files[i]->syms[j].kind == K_MEMBER && files[i]->syms[j].owner == tag && files[i]->syms[j].name == name) { h.f = files[i]; h.s = &files[i]->syms[j]; return h; }
    return h;
}
/* The struct tag of the operand that ends just before token `end` (which follows a '.' or '->'),
   resolving a chain such as a.b->c from its first name at (row, col) of file f. */
static int chain_struct(File *f, File *tf, int end, int row, int col)
{
    int names[16], n = 0, i = end - 1, tag, k;
    Hit h;
    if (i < 0 || !(IS(i, ".") || IS(i, "->"))) return -1;
    while (i >= 0 && (IS(i, ".") || IS(i, "->"))) {
        i--;
        while (i >= 0 && IS(i, "]")) { int d = 0; for (; i >= 0; i--) { if (IS(i, "]")) d++; else if (IS(i, "[") && --d == 0) break; } i--; }
        if (i < 0 || !ISID(i) || n == 16) return -1;
        names[n++] = tok_sid(f, i); i--;
    }
    h = lookup(tf, names[n - 1], row, col);
    if (!h.s) return -1;
    tag = struct_of(str(h.s->type), 0);
    for (k = n - 2; k >= 0 && tag >= 0; k--) {
        h = member(tag, names[k]);
        if (!h.s) return -1;
        tag = struct_of(str(h.s->type), 0);
    }
    return tag;
}
/* What the identifier token `tok` of file f refers to (a member after '.' or '->'). */
static Hit resolve_tok(File *f, int tok, int name, int row, int col)
{
    Hit none = { NULL, NULL };
    int j;
    for (j = 0; j < f->nsyms; j++)   /* the declaration itself (a prototype or extern means the definition) */
        if (f->syms[j].row == row && f->syms[j].col == col && f->syms[j].name == name && f->syms[j].kind != K_PROTO && !f->syms[j].ext)
            { none.f = f; none.s = &f->syms[j]; return none; }
    if (tok > 0 && (IS(tok - 1, ".") || IS(tok - 1, "->"))) {
        int tag = chain_struct(f, f, tok, row, col);
        return tag >= 0 ? member(tag, name) : none;
    }
    return lookup(f, name, row, col);
}
static Hit resolve_at(File *f, int name, int row, int col)
{
    int i;
    for (i = 0; i < f->ntoks; i++)
        if (TK(i).row == row && TK(i).col <= col && col < TK(i).col + TK(i).len && TK(i).type == T_ID && tok_sid(f, i) == name)
            return resolve_tok(f, i, name, row, col);
    return lookup(f, name, row, col);
}
static File *file_arg(const char *path) { return path ? find_file(sid(path)) : NULL; }
static PosInfo pos(File *f, int row, int col) { PosInfo p; p.FileSID = f->path; p.Row = row; p.Col = col; return p; }

/* ---- exported calls ---- */
int SetFilename(const char *name) { free(cur_file); cur_file = strdup(name ? name : ""); return 0; }
int SetText(const char *text) { free(cur_text); cur_text = strdup(text ? text : ""); return 0; }
int SetProjectFilesFromBuf(const unsigned char *b, int len) { set_list(&project_files, b, len); return 0; }
int SetSysPathFromBuf(const unsigned char *b, int len) { set_list(&sys_paths, b, len); return 0; }
int SetUserPathFromBuf(const unsigned char *b, int len) { set_list(&user_paths, b, len); return 0; }
int SetPreMarcoFromBuf(const unsigned char *b, int len) { set_list(&macros, b, len); return 0; }
long long SetMode(unsigned char on) { mode = on; return 0; }

int ParseAll(void)
{
    if (!cur_file || !cur_text) return -1;
    if (mode) parse_file(cur_file, cur_text, 0);
    return 0;
}

void Clear(void)
{
    int i;
    for (i = 0; i < nfiles; i++) free_file(files[i]);
    nfiles = 0;
}

int SIDtoString(int id, char *buf)
{
    snprintf(buf, 512, "%s", str(id));
    return id >= 0 && id < nstrs ? 0 : -1;
}

/* The functions of a file and of the headers it includes: definitions, and prototypes of names
   with no definition there. */
static int func_list(File *f, File **owners, Func **out, int max)
{
    File *vis[256];
    int nv = visible_files(f, vis, 0, 256), n = 0, i, j, k;
    for (i = 0; i < nv; i++) {
        for (j = 0; j < vis[i]->nfuncs; j++) {
            Func *fn = &vis[i]->funcs[j];
            int dup = -1;
            for (k = 0; k < n; k++) if (out[k]->name == fn->name) dup = k;
            if (dup >= 0) { if (fn->def && !out[dup]->def) { out[dup] = fn; owners[dup] = vis[i]; } continue; }
            if (n < max) { owners[n] = vis[i]; out[n++] = fn; }
        }
    }
    return n;
}

int GetFuncCount(const char *file, int *count)
{
    File *f = file_arg(file), *own[1024]; Func *fl[1024];
    if (!f) return -1;
    *count = func_list(f, own, fl, 1024);
    return 0;
}
int GetFuncList(const char *file, FuncSym *out, int count)
{
    File *f = file_arg(file), *own[1024]; Func *fl[1024];
    int n, i;
    if (!f) return -1;
    n = func_list(f, own, fl, 1024);
    for (i = 0; i < n && i < count; i++) {
        out[i].NameSID = fl[i]->name; out[i].RetType = fl[i]->ret; out[i].ParaCount = fl[i]->np;
        out[i].Start = pos(own[i], fl[i]->srow, fl[i]->scol);
        out[i].End = pos(own[i], fl[i]->erow, fl[i]->ecol);
    }
    return 0;
}
int GetParaList(const char *file, const char *func, SymInfo *out, int count)
{
    File *f = file_arg(file), *own[1024]; Func *fl[1024];
    int n, i, k, name = sid(func ? func : "");
    if (!f) return -1;
    n = func_list(f, own, fl, 1024);
    for (i = 0; i < n; i++)
        if (fl[i]->name == name) {
            for (k = 0; k < fl[i]->np && k < count; k++) {
                Sym *s = &own[i]->syms[fl[i]->p0 + k];
                out[k].NameSID = s->name; out[k].SymType = s->type; out[k].Pos = pos(own[i], s->row, s->col);
            }
            return 0;
        }
    return -1;
}

/* Globals of the file and its headers (isGlobal 1), or the locals and parameters whose block
   holds (row, col) (isGlobal 0); one entry per name. */
static int var_list(File *f, int row, int col, int global, SymInfo *out, int max)
{
    File *vis[256];
    int nv = global ? visible_files(f, vis, 0, 256) : 1, n = 0, i, j, k;
    if (!global) vis[0] = f;
    for (i = 0; i < nv; i++)
        for (j = 0; j < vis[i]->nsyms; j++) {
            Sym *s = &vis[i]->syms[j];
            int dup = 0;
            if (global ? (s->block != -1 || s->kind == K_MEMBER || s->kind == K_TAG)
                       : (s->block < 0 || s->kind == K_MEMBER || s->kind == K_TAG || !in_block(f, s->block, row, col))) continue;
            for (k = 0; k < n && !dup; k++) dup = out[k].NameSID == s->name;
            if (dup || n >= max) continue;
            out[n].NameSID = s->name; out[n].SymType = s->type; out[n].Pos = pos(vis[i], s->row, s->col);
            n++;
        }
    return n;
}
int GetVarCount(const char *file, int row, int col, int *count, unsigned char global)
{
    File *f = file_arg(file);
    SymInfo *tmp;
    if (!f) return -1;
    tmp = malloc(sizeof(SymInfo) * 4096);
    *count = var_list(f, row, col, global, tmp, 4096);
    free(tmp);
    return 0;
}
int GetVarList(const char *file, int row, int col, SymInfo *out, int count, unsigned char global)
{
    File *f = file_arg(file);
    if (!f) return -1;
    var_list(f, row, col, global, out, count);
    return 0;
}

int GetSymDef(const char *file, const char *name, int row, int col, int *count, SymInfo *out)
{
    File *f = file_arg(file);
    Hit h;
    *count = 0;
    if (!f || !name) return -1;
    h = resolve_at(f, sid(name), row, col);
    if (!h.s) return 0;
    *count = 1;
    out->NameSID = h.s->name; out->SymType = h.s->type; out->Pos = pos(h.f, h.s->row, h.s->col);
    return 0;
}

/* Every use of the name, in any parsed file, that refers to the same declaration as the one at
   (row, col) of file. */
static int refs(const char *file, const char *name, int row, int col, PosInfo *out, int max)
{
    File *f = file_arg(file), *vis[256];
    Hit target;
    int id, n = 0, i, j, nv;
    if (!f || !name) return -1;
    id = sid(name);
    target = resolve_at(f, id, row, col);
    if (!target.s) return 0;
    nv = scope_files(f, vis, 256);
    for (i = 0; i < nv; i++)
        for (j = 0; j < vis[i]->nrefs; j++) {
            Ref *r = &vis[i]->refs[j];
            Hit h;
            if (r->name != id) continue;
            h = r->tok >= 0 ? resolve_tok(vis[i], r->tok, id, r->row, r->col) : lookup(vis[i], id, r->row, r->col);
            if (h.s != target.s) continue;
            if (n < max) out[n] = pos(vis[i], r->row, r->col);
            n++;
        }
    return n;
}
int GetSymRefCount(const char *file, const char *name, int row, int col, int *count)
{
    int n = refs(file, name, row, col, NULL, 0);
    if (n < 0) return -1;
    *count = n;
    return 0;
}
int GetSymRefList(const char *file, const char *name, int row, int col, PosInfo *out, int count)
{
    return refs(file, name, row, col, out, count) < 0 ? -1 : 0;
}

#define MAX_MEMBERS 100   /* the language service passes room for 100 */
int GetMemberList(const char *context, const char *file, int row, int col, SymInfo *out, int *count)
{
    File *f = file_arg(file), ctx;
    int tag, end, n = 0, i, j, k;
    *count = 0;
    if (!f || !context) return -1;
    memset(&ctx, 0, sizeof ctx);
#ifdef WHOLE_TEXT_MEMBERS
    {   /* the whole text and the caret: the text before the caret is the expression */
        int r = 1, c = 1; const char *p = context;
        while (*p && (r < row || (r == row && c < col))) { if (*p == '\n') { r++; c = 1; } else c++; p++; }
        ctx.text = strndup(context, p - context);
    }
#else
    ctx.text = strdup(context);   /* the line up to the caret; (row, col) is the enclosing '{' */
#endif
    tokenize(&ctx, ctx.text, 0, 0);
    end = ctx.ntoks;
    if (end > 0 && ctx.toks[end - 1].type == T_ID) end--;   /* a partly typed member name */
    tag = chain_struct(&ctx, f, end, row, col);
    if (tag >= 0)
        for (i = 0; i < nfiles; i++)
            for (j = 0; j < files[i]->nsyms; j++) {
                Sym *s = &files[i]->syms[j];
                int dup = 0;
                if (s->kind != K_MEMBER || s->owner != tag) continue;
                for (k = 0; k < n && !dup; k++) dup = out[k].NameSID == s->name;
                if (dup || n >= MAX_MEMBERS) continue;
                out[n].NameSID = s->name; out[n].SymType = s->type; out[n].Pos = pos(files[i], s->row, s->col);
                n++;
            }
    free(ctx.text); free(ctx.toks); free(ctx.syms); free(ctx.refs); free(ctx.incs);
    *count = n;
    return 0;
}

/* The header files an #include on the given row can mean (row 1, column 1 of each). */
static int included(const char *file, int row, PosInfo *out, int max)
{
    File *f = file_arg(file);
    int cand[64], n = 0, i, k;
    if (!f) return -1;
    for (i = 0; i < f->nincs; i++)
        if (f->incs[i].row == row) {
            n = include_candidates(file, &f->incs[i], cand, 64);
            for (k = 0; k < n && k < max; k++) { out[k].FileSID = cand[k]; out[k].Row = 1; out[k].Col = 1; }
            break;
        }
    return n;
}
int GetIncludedFileCount(const char *file, int row, int col, int *count)
{
    int n = included(file, row, NULL, 0);
    if (n < 0) return -1;
    *count = n;
    return 0;
}
int GetIncludedFileList(const char *file, int row, int col, PosInfo *out, int count)
{
    return included(file, row, out, count) < 0 ? -1 : 0;
}
