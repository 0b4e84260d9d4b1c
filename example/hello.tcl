# Greets, then counts with a recursive procedure.
proc fact {n} {
    if {$n <= 1} { return 1 }
    set smaller [fact [expr {$n - 1}]]
    return [expr {$n * $smaller}]
}
puts "Hello, world"
for {set i 1} {$i <= 5} {set i [expr {$i + 1}]} {
    puts -nonewline $i
    puts -nonewline "! = "
    puts [fact $i]
}
