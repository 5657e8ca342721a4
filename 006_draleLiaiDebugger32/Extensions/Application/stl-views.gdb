# stl-views.gdb: plain stand-in for the STL view script the IDE ships in Extensions\Application
# (the original is not in the sources). SymbolManager sources it once per session, binds a
# container to the convenience variable $a (a copy, so no addresses of its own) and runs "p<kind> $a ..." ("pi<kind>" for an iterator); it reads one line per
# element, "[i] = <address of the element>", and builds "(*(T*)address)" for each. Layouts are
# libstdc++'s (GCC 5 and later). map and multimap list no elements here: their value offset is
# the last word of $arg1, which a GDB script cannot split off.

define pvector
  set $_s = $arg0._M_impl._M_start
  set $_n = $arg0._M_impl._M_finish - $_s
  set $_i = 0
  while $_i < $_n
    printf "[%u] = 0x%lx\n", $_i, (unsigned long)&$_s[$_i]
    set $_i = $_i + 1
  end
end

define plist
  set $_n = $arg0._M_impl._M_node._M_size
  set $_p = $arg0._M_impl._M_node._M_next
  set $_i = 0
  while $_i < $_n
    printf "[%u] = 0x%lx\n", $_i, (unsigned long)((char *)$_p + 2 * sizeof(void *))
    set $_p = $_p->_M_next
    set $_i = $_i + 1
  end
end

define pdeque
  set $_c = $arg0._M_impl._M_start._M_cur
  set $_l = $arg0._M_impl._M_start._M_last
  set $_m = $arg0._M_impl._M_start._M_node
  set $_e = $arg0._M_impl._M_finish._M_cur
  set $_b = $arg0._M_impl._M_start._M_last - $arg0._M_impl._M_start._M_first
  set $_i = 0
  while $_c != $_e
    printf "[%u] = 0x%lx\n", $_i, (unsigned long)$_c
    set $_i = $_i + 1
    set $_c = $_c + 1
    if $_c == $_l
      set $_m = $_m + 1
      set $_c = *$_m
      set $_l = $_c + $_b
    end
  end
end

define pstack
  pdeque $arg0.c
end

define pqueue
  pdeque $arg0.c
end

define ppqueue
  pvector $arg0.c
end

define pset
  set $_n = $arg0._M_t._M_impl._M_node_count
  set $_p = $arg0._M_t._M_impl._M_header._M_left
  set $_i = 0
  while $_i < $_n
    printf "[%u] = 0x%lx\n", $_i, (unsigned long)((char *)$_p + sizeof(*$_p))
    set $_i = $_i + 1
    if $_p->_M_right != 0
      set $_p = $_p->_M_right
      while $_p->_M_left != 0
        set $_p = $_p->_M_left
      end
    else
      set $_q = $_p->_M_parent
      while $_p == $_q->_M_right
        set $_p = $_q
        set $_q = $_q->_M_parent
      end
      set $_p = $_q
    end
  end
end

define pmap
end

define pstring
  printf "%s\n", "$a"
  printf "\n"
  printf "string = %s\n", $arg0._M_dataplus._M_p
end

define pivector
  printf "[0] = 0x%lx\n", (unsigned long)$arg0._M_current
end

define pilist
  printf "[0] = 0x%lx\n", (unsigned long)((char *)$arg0._M_node + 2 * sizeof(void *))
end

define pideque
  printf "[0] = 0x%lx\n", (unsigned long)$arg0._M_cur
end

define piset
  printf "[0] = 0x%lx\n", (unsigned long)((char *)$arg0._M_node + sizeof(*$arg0._M_node))
end

define pimap
end
