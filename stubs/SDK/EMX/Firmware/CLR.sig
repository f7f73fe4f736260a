stand-in signature of CLR.HEX
