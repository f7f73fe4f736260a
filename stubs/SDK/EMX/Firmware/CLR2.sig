stand-in signature of CLR2.HEX
