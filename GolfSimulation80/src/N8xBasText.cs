namespace GolfSimulation80
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    internal class N8xBasText
    {
        private static string[] im88 = new string[] {
            "[80]", // 0x80
            "END", // 0x81
            "FOR", // 0x82
            "NEXT", // 0x83
            "DATA", // 0x84
            "INPUT", // 0x85
            "DIM", // 0x86
            "READ", // 0x87
            "LET", // 0x88
            "GOTO", // 0x89
            "RUN", // 0x8A
            "IF", // 0x8B
            "RESTORE", // 0x8C
            "GOSUB", // 0x8D
            "RETURN", // 0x8E
            "REM", // 0x8F
            "STOP", // 0x90
            "PRINT", // 0x91
            "CLEAR", // 0x92
            "LIST", // 0x93
            "NEW", // 0x94
            "ON", // 0x95
            "WAIT", // 0x96
            "DEF", // 0x97
            "POKE", // 0x98
            "CONT", // 0x99
            "OUT", // 0x9A
            "LPRINT", // 0x9B
            "LLIST", // 0x9C
            "CONSOLE", // 0x9D
            "WIDTH", // 0x9E
            "ELSE", // 0x9F
            "TRON", // 0xA0
            "TROFF", // 0xA1
            "SWAP", // 0xA2
            "ERASE", // 0xA3
            "EDIT", // 0xA4
            "ERROR", // 0xA5
            "RESUME", // 0xA6
            "DELETE", // 0xA7
            "AUTO", // 0xA8
            "RENUM", // 0xA9
            "DEFSTR", // 0xAA
            "DEFINT", // 0xAB
            "DEFSNG", // 0xAC
            "DEFDBL", // 0xAD
            "LINE", // 0xAE
            "WHILE", // 0xAF
            "WEND", // 0xB0
            "CALL", // 0xB1
            "[B2]", // 0xB2
            "[B3]", // 0xB3
            "[B4]", // 0xB4
            "WRITE", // 0xB5
            "COMMON", // 0xB6
            "CHAIN", // 0xB7
            "OPTION", // 0xB8
            "RANDOMIZE", // 0xB9
            "DSKO$", // 0xBA
            "OPEN", // 0xBB
            "FIELD", // 0xBC
            "GET", // 0xBD
            "PUT", // 0xBE
            "SET", // 0xBF
            "CLOSE", // 0xC0
            "LOAD", // 0xC1
            "MERGE", // 0xC2
            "FILES", // 0xC3
            "NAME", // 0xC4
            "KILL", // 0xC5
            "LSET", // 0xC6
            "RSET", // 0xC7
            "SAVE", // 0xC8
            "LFILES", // 0xC9
            "MON", // 0xCA
            "COLOR", // 0xCB
            "CIRCLE", // 0xCC
            "COPY", // 0xCD
            "CLS", // 0xCE
            "PSET", // 0xCF
            "PRESET", // 0xD0
            "PAINT", // 0xD1
            "TERM", // 0xD2
            "SCREEN", // 0xD3
            "BLOAD", // 0xD4
            "BSAVE", // 0xD5
            "LOCATE", // 0xD6
            "BEEP", // 0xD7
            "ROLL", // 0xD8
            "HELP", // 0xD9
            "[DA]", // 0xDA
            "KANJI", // 0xDB
            "TO", // 0xDC
            "THEN", // 0xDD
            "TAB(", // 0xDE
            "STEP", // 0xDF
            "USR", // 0xE0
            "FN", // 0xE1
            "SPC(", // 0xE2
            "NOT", // 0xE3
            "ERL", // 0xE4
            "ERR", // 0xE5
            "STRING$", // 0xE6
            "USING", // 0xE7
            "INSTR", // 0xE8
            "'", // 0xE9
            "VARPTR", // 0xEA
            "ATTR$", // 0xEB
            "DSKI$", // 0xEC
            "SRQ", // 0xED
            "OFF", // 0xEE
            "INKEY$", // 0xEF
            ">", // 0xF0
            "=", // 0xF1
            "<", // 0xF2
            "+", // 0xF3
            "-", // 0xF4
            "*", // 0xF5
            "/", // 0xF6
            "^", // 0xF7
            "AND", // 0xF8
            "OR", // 0xF9
            "XOR", // 0xFA
            "EQV", // 0xFB
            "IMP", // 0xFC
            "MOD", // 0xFD
            "\\", // 0xFE
            "[FF]", // 0xFF
            "[FF80]", // 0xFF80
            "LEFT$", // 0xFF81
            "RIGHT$", // 0xFF82
            "MID$", // 0xFF83
            "SGN", // 0xFF84
            "INT", // 0xFF85
            "ABS", // 0xFF86
            "SQR", // 0xFF87
            "RND", // 0xFF88
            "SIN", // 0xFF89
            "LOG", // 0xFF8A
            "EXP", // 0xFF8B
            "COS", // 0xFF8C
            "TAN", // 0xFF8D
            "ATN", // 0xFF8E
            "FRE", // 0xFF8F
            "INP", // 0xFF90
            "POS", // 0xFF91
            "LEN", // 0xFF92
            "STR$", // 0xFF93
            "VAL", // 0xFF94
            "ASC", // 0xFF95
            "CHR$", // 0xFF96
            "PEEK", // 0xFF97
            "SPACE$", // 0xFF98
            "OCT$", // 0xFF99
            "HEX$", // 0xFF9A
            "LPOS", // 0xFF9B
            "CINT", // 0xFF9C
            "CSNG", // 0xFF9D
            "CDBL", // 0xFF9E
            "FIX", // 0xFF9F
            "CVI", // 0xFFA0
            "CVS", // 0xFFA1
            "CVD", // 0xFFA2
            "EOF", // 0xFFA3
            "LOC", // 0xFFA4
            "LOF", // 0xFFA5
            "FPOS", // 0xFFA6
            "MKI$", // 0xFFA7
            "MKS$", // 0xFFA8
            "MKD$", // 0xFFA9
            "[FFAA]", // 0xFFAA
            "[FFAB]", // 0xFFAB
            "[FFAC]", // 0xFFAC
            "[FFAD]", // 0xFFAD
            "[FFAE]", // 0xFFAE
            "[FFAF]", // 0xFFAF
            "[FFB0]", // 0xFFB0
            "[FFB1]", // 0xFFB1
            "[FFB2]", // 0xFFB2
            "[FFB3]", // 0xFFB3
            "[FFB4]", // 0xFFB4
            "[FFB5]", // 0xFFB5
            "[FFB6]", // 0xFFB6
            "[FFB7]", // 0xFFB7
            "[FFB8]", // 0xFFB8
            "[FFB9]", // 0xFFB9
            "[FFBA]", // 0xFFBA
            "[FFBB]", // 0xFFBB
            "[FFBC]", // 0xFFBC
            "[FFBD]", // 0xFFBD
            "[FFBE]", // 0xFFBE
            "[FFBF]", // 0xFFBF
            "[FFC0]", // 0xFFC0
            "[FFC1]", // 0xFFC1
            "[FFC2]", // 0xFFC2
            "[FFC3]", // 0xFFC3
            "[FFC4]", // 0xFFC4
            "[FFC5]", // 0xFFC5
            "[FFC6]", // 0xFFC6
            "[FFC7]", // 0xFFC7
            "[FFC8]", // 0xFFC8
            "[FFC9]", // 0xFFC9
            "[FFCA]", // 0xFFCA
            "[FFCB]", // 0xFFCB
            "[FFCC]", // 0xFFCC
            "[FFCD]", // 0xFFCD
            "[FFCE]", // 0xFFCE
            "[FFCF]", // 0xFFCF
            "DSKF", // 0xFFD0
            "VIEW", // 0xFFD1
            "WINDOW", // 0xFFD2
            "POINT", // 0xFFD3
            "CSRLIN", // 0xFFD4
            "MAP", // 0xFFD5
            "SEARCH", // 0xFFD6
            "MOTOR", // 0xFFD7
            "PEN", // 0xFFD8
            "DATE$", // 0xFFD9
            "COM", // 0xFFDA
            "KEY", // 0xFFDB
            "TIME$", // 0xFFDC
            "WBYTE", // 0xFFDD
            "RBYTE", // 0xFFDE
            "POLL", // 0xFFDF
            "ISET", // 0xFFE0
            "IEEE", // 0xFFE1
            "IRESET", // 0xFFE2
            "STATUS", // 0xFFE3
            "CMD", // 0xFFE4
            "[FFE5]", // 0xFFE5
            "[FFE6]", // 0xFFE6
            "[FFE7]", // 0xFFE7
            "[FFE8]", // 0xFFE8
            "[FFE9]", // 0xFFE9
            "[FFEA]", // 0xFFEA
            "[FFEB]", // 0xFFEB
            "[FFEC]", // 0xFFEC
            "[FFED]", // 0xFFED
            "[FFEE]", // 0xFFEE
            "[FFEF]", // 0xFFEF
            "[FFF0]", // 0xFFF0
            "[FFF1]", // 0xFFF1
            "[FFF2]", // 0xFFF2
            "[FFF3]", // 0xFFF3
            "[FFF4]", // 0xFFF4
            "[FFF5]", // 0xFFF5
            "[FFF6]", // 0xFFF6
            "[FFF7]", // 0xFFF7
            "[FFF8]", // 0xFFF8
            "[FFF9]", // 0xFFF9
            "[FFFA]", // 0xFFFA
            "[FFFB]", // 0xFFFB
            "[FFFC]", // 0xFFFC
            "[FFFD]", // 0xFFFD
            "[FFFE]", // 0xFFFE
            "[FFFF]", // 0xFFFF
        };

        private static string[] im80 = new string[] {
            "[80]", // 0x80
            "END", // 0x81
            "FOR", // 0x82
            "NEXT", // 0x83
            "DATA", // 0x84
            "INPUT", // 0x85
            "DIM", // 0x86
            "READ", // 0x87
            "LET", // 0x88
            "GOTO", // 0x89
            "RUN", // 0x8A
            "IF", // 0x8B
            "RESTORE", // 0x8C
            "GOSUB", // 0x8D
            "RETURN", // 0x8E
            "REM", // 0x8F
            "STOP", // 0x90
            "PRINT", // 0x91
            "CLEAR", // 0x92
            "LIST", // 0x93
            "NEW", // 0x94
            "ON", // 0x95
            "WAIT", // 0x96
            "DEF", // 0x97
            "POKE", // 0x98
            "CONT", // 0x99
            "CSAVE", // 0x9A
            "CLOAD", // 0x9B
            "OUT", // 0x9C
            "LPRINT", // 0x9D
            "LLIST", // 0x9E
            "CONSOLE", // 0x9F
            "WIDTH", // 0xA0
            "ELSE", // 0xA1
            "TRON", // 0xA2
            "TROFF", // 0xA3
            "SWAP", // 0xA4
            "ERASE", // 0xA5
            "ERROR", // 0xA6
            "RESUME", // 0xA7
            "DELETE", // 0xA8
            "AUTO", // 0xA9
            "RENUM", // 0xAA
            "DEFSTR", // 0xAB
            "DEFINT", // 0xAC
            "DEFSNG", // 0xAD
            "DEFDBL", // 0xAE
            "LINE", // 0xAF
            "PRESET", // 0xB0
            "PSET", // 0xB1
            "BEEP", // 0xB2
            "FORMAT", // 0xB3
            "KEY", // 0xB4
            "COLOR", // 0xB5
            "TERM", // 0xB6
            "MON", // 0xB7
            "CMD", // 0xB8
            "MOTOR", // 0xB9
            "POLL", // 0xBA
            "RBYTE", // 0xBB
            "WBYTE", // 0xBC
            "ISET", // 0xBD
            "IRESET", // 0xBE
            "TALK", // 0xBF
            "MAT", // 0xC0
            "LISTEN", // 0xC1
            "DSKO$", // 0xC2
            "REMOVE", // 0xC3
            "MOUNT", // 0xC4
            "OPEN", // 0xC5
            "FIELD", // 0xC6
            "GET", // 0xC7
            "PUT", // 0xC8
            "SET", // 0xC9
            "CLOSE", // 0xCA
            "LOAD", // 0xCB
            "MERGE", // 0xCC
            "FILES", // 0xCD
            "NAME", // 0xCE
            "KILL", // 0xCF
            "LSET", // 0xD0
            "RSET", // 0xD1
            "SAVE", // 0xD2
            "LFILES", // 0xD3
            "INIT", // 0xD4
            "LOCATE", // 0xD5
            "[D6]", // 0xD6
            "TO", // 0xD7
            "THEN", // 0xD8
            "TAB(", // 0xD9
            "STEP", // 0xDA
            "USR", // 0xDB
            "FN", // 0xDC
            "SPC(", // 0xDD
            "NOT", // 0xDE
            "ERL", // 0xDF
            "ERR", // 0xE0
            "STRING$", // 0xE1
            "USING", // 0xE2
            "INSTR", // 0xE3
            "'", // 0xE4
            "VARPTR", // 0xE5
            "CSRLIN", // 0xE6
            "ATTR$", // 0xE7
            "DSKI$", // 0xE8
            "INKEY$", // 0xE9
            "TIME$", // 0xEA
            "DATE$", // 0xEB
            "[EC]", // 0xEC
            "SRQ", // 0xED
            "STATUS", // 0xEE
            "POINT", // 0xEF
            ">", // 0xF0
            "=", // 0xF1
            "<", // 0xF2
            "+", // 0xF3
            "-", // 0xF4
            "*", // 0xF5
            "/", // 0xF6
            "^", // 0xF7
            "AND", // 0xF8
            "OR", // 0xF9
            "XOR", // 0xFA
            "EQV", // 0xFB
            "IMP", // 0xFC
            "MOD", // 0xFD
            "\\", // 0xFE
            "[FF]", // 0xFF
            "[FF80]", // 0xFF80
            "LEFT$", // 0xFF81
            "RIGHT$", // 0xFF82
            "MID$", // 0xFF83
            "SGN", // 0xFF84
            "INT", // 0xFF85
            "ABS", // 0xFF86
            "SQR", // 0xFF87
            "RND", // 0xFF88
            "SIN", // 0xFF89
            "LOG", // 0xFF8A
            "EXP", // 0xFF8B
            "COS", // 0xFF8C
            "TAN", // 0xFF8D
            "ATN", // 0xFF8E
            "FRE", // 0xFF8F
            "INP", // 0xFF90
            "POS", // 0xFF91
            "LEN", // 0xFF92
            "STR$", // 0xFF93
            "VAL", // 0xFF94
            "ASC", // 0xFF95
            "CHR$", // 0xFF96
            "PEEK", // 0xFF97
            "SPACE$", // 0xFF98
            "OCT$", // 0xFF99
            "HEX$", // 0xFF9A
            "LPOS", // 0xFF9B
            "PORT", // 0xFF9C
            "DEC", // 0xFF9D
            "BCD$", // 0xFF9E
            "CINT", // 0xFF9F
            "CSNG", // 0xFFA0
            "CDBL", // 0xFFA1
            "FIX", // 0xFFA2
            "CVI", // 0xFFA3
            "CVS", // 0xFFA4
            "CVD", // 0xFFA5
            "DSKF", // 0xFFA6
            "EOF", // 0xFFA7
            "LOC", // 0xFFA8
            "LOF", // 0xFFA9
            "FPOS", // 0xFFAA
            "MKI$", // 0xFFAB
            "MKS$", // 0xFFAC
            "MKD$", // 0xFFAD
            "[FFAE]", // 0xFFAE
            "[FFAF]", // 0xFFAF
            "[FFB0]", // 0xFFB0
            "[FFB1]", // 0xFFB1
            "[FFB2]", // 0xFFB2
            "[FFB3]", // 0xFFB3
            "[FFB4]", // 0xFFB4
            "[FFB5]", // 0xFFB5
            "[FFB6]", // 0xFFB6
            "[FFB7]", // 0xFFB7
            "[FFB8]", // 0xFFB8
            "[FFB9]", // 0xFFB9
            "[FFBA]", // 0xFFBA
            "[FFBB]", // 0xFFBB
            "[FFBC]", // 0xFFBC
            "[FFBD]", // 0xFFBD
            "[FFBE]", // 0xFFBE
            "[FFBF]", // 0xFFBF
            "[FFC0]", // 0xFFC0
            "[FFC1]", // 0xFFC1
            "[FFC2]", // 0xFFC2
            "[FFC3]", // 0xFFC3
            "[FFC4]", // 0xFFC4
            "[FFC5]", // 0xFFC5
            "[FFC6]", // 0xFFC6
            "[FFC7]", // 0xFFC7
            "[FFC8]", // 0xFFC8
            "[FFC9]", // 0xFFC9
            "[FFCA]", // 0xFFCA
            "[FFCB]", // 0xFFCB
            "[FFCC]", // 0xFFCC
            "[FFCD]", // 0xFFCD
            "[FFCE]", // 0xFFCE
            "[FFCF]", // 0xFFCF
            "[FFD0]", // 0xFFD0
            "[FFD1]", // 0xFFD1
            "[FFD2]", // 0xFFD2
            "[FFD3]", // 0xFFD3
            "[FFD4]", // 0xFFD4
            "[FFD5]", // 0xFFD5
            "[FFD6]", // 0xFFD6
            "[FFD7]", // 0xFFD7
            "[FFD8]", // 0xFFD8
            "[FFD9]", // 0xFFD9
            "[FFDA]", // 0xFFDA
            "[FFDB]", // 0xFFDB
            "[FFDC]", // 0xFFDC
            "[FFDD]", // 0xFFDD
            "[FFDE]", // 0xFFDE
            "[FFDF]", // 0xFFDF
            "[FFE0]", // 0xFFE0
            "[FFE1]", // 0xFFE1
            "[FFE2]", // 0xFFE2
            "[FFE3]", // 0xFFE3
            "[FFE4]", // 0xFFE4
            "[FFE5]", // 0xFFE5
            "[FFE6]", // 0xFFE6
            "[FFE7]", // 0xFFE7
            "[FFE8]", // 0xFFE8
            "[FFE9]", // 0xFFE9
            "[FFEA]", // 0xFFEA
            "[FFEB]", // 0xFFEB
            "IEEE", // 0xFFEC
            "[FFED]", // 0xFFED
            "[FFEE]", // 0xFFEE
            "[FFEF]", // 0xFFEF
            "[FFF0]", // 0xFFF0
            "[FFF1]", // 0xFFF1
            "[FFF2]", // 0xFFF2
            "[FFF3]", // 0xFFF3
            "[FFF4]", // 0xFFF4
            "[FFF5]", // 0xFFF5
            "[FFF6]", // 0xFFF6
            "[FFF7]", // 0xFFF7
            "[FFF8]", // 0xFFF8
            "[FFF9]", // 0xFFF9
            "[FFFA]", // 0xFFFA
            "[FFFB]", // 0xFFFB
            "[FFFC]", // 0xFFFC
            "[FFFD]", // 0xFFFD
            "[FFFE]", // 0xFFFE
            "[FFFF]", // 0xFFFF
        };

        private static string[] im80sr = new string[] {
            "[80]", // 0x80
            "END", // 0x81
            "FOR", // 0x82
            "NEXT", // 0x83
            "DATA", // 0x84
            "INPUT", // 0x85
            "DIM", // 0x86
            "READ", // 0x87
            "LET", // 0x88
            "GOTO", // 0x89
            "RUN", // 0x8A
            "IF", // 0x8B
            "RESTORE", // 0x8C
            "GOSUB", // 0x8D
            "RETURN", // 0x8E
            "REM", // 0x8F
            "STOP", // 0x90
            "PRINT", // 0x91
            "CLEAR", // 0x92
            "LIST", // 0x93
            "NEW", // 0x94
            "ON", // 0x95
            "WAIT", // 0x96
            "DEF", // 0x97
            "POKE", // 0x98
            "CONT", // 0x99
            "CSAVE", // 0x9A
            "CLOAD", // 0x9B
            "OUT", // 0x9C
            "LPRINT", // 0x9D
            "LLIST", // 0x9E
            "CONSOLE", // 0x9F
            "WIDTH", // 0xA0
            "ELSE", // 0xA1
            "TRON", // 0xA2
            "TROFF", // 0xA3
            "SWAP", // 0xA4
            "ERASE", // 0xA5
            "ERROR", // 0xA6
            "RESUME", // 0xA7
            "DELETE", // 0xA8
            "AUTO", // 0xA9
            "RENUM", // 0xAA
            "DEFSTR", // 0xAB
            "DEFINT", // 0xAC
            "DEFSNG", // 0xAD
            "DEFDBL", // 0xAE
            "LINE", // 0xAF
            "PRESET", // 0xB0
            "PSET", // 0xB1
            "BEEP", // 0xB2
            "CIRCLE", // 0xB3
            "KEY", // 0xB4
            "COLOR", // 0xB5
            "CLS", // 0xB6
            "MON", // 0xB7
            "CMD", // 0xB8
            "MOTOR", // 0xB9
            "PAINT", // 0xBA
            "ROLL", // 0xBB
            "SCREEN", // 0xBC
            "VIEW", // 0xBD
            "VOICE", // 0xBE
            "TALK", // 0xBF
            "PLAY", // 0xC0
            "SOUND", // 0xC1
            "DSKO$", // 0xC2
            "BGM", // 0xC3
            "COPY", // 0xC4
            "OPEN", // 0xC5
            "FIELD", // 0xC6
            "GET", // 0xC7
            "PUT", // 0xC8
            "SET", // 0xC9
            "CLOSE", // 0xCA
            "LOAD", // 0xCB
            "MERGE", // 0xCC
            "FILES", // 0xCD
            "NAME", // 0xCE
            "KILL", // 0xCF
            "LSET", // 0xD0
            "RSET", // 0xD1
            "SAVE", // 0xD2
            "LFILES", // 0xD3
            "INIT", // 0xD4
            "LOCATE", // 0xD5
            "[D6]", // 0xD6
            "TO", // 0xD7
            "THEN", // 0xD8
            "TAB(", // 0xD9
            "STEP", // 0xDA
            "USR", // 0xDB
            "FN", // 0xDC
            "SPC(", // 0xDD
            "NOT", // 0xDE
            "ERL", // 0xDF
            "ERR", // 0xE0
            "STRING$", // 0xE1
            "USING", // 0xE2
            "INSTR", // 0xE3
            "'", // 0xE4
            "VARPTR", // 0xE5
            "CSRLIN", // 0xE6
            "ATTR$", // 0xE7
            "DSKI$", // 0xE8
            "INKEY$", // 0xE9
            "TIME$", // 0xEA
            "DATE$", // 0xEB
            "BSAVE", // 0xEC
            "BLOAD", // 0xED
            "STATUS", // 0xEE
            "POINT", // 0xEF
            ">", // 0xF0
            "=", // 0xF1
            "<", // 0xF2
            "+", // 0xF3
            "-", // 0xF4
            "*", // 0xF5
            "/", // 0xF6
            "^", // 0xF7
            "AND", // 0xF8
            "OR", // 0xF9
            "XOR", // 0xFA
            "EQV", // 0xFB
            "IMP", // 0xFC
            "MOD", // 0xFD
            "\\", // 0xFE
            "[FF]", // 0xFF
            "[FF80]", // 0xFF80
            "LEFT$", // 0xFF81
            "RIGHT$", // 0xFF82
            "MID$", // 0xFF83
            "SGN", // 0xFF84
            "INT", // 0xFF85
            "ABS", // 0xFF86
            "SQR", // 0xFF87
            "RND", // 0xFF88
            "SIN", // 0xFF89
            "LOG", // 0xFF8A
            "EXP", // 0xFF8B
            "COS", // 0xFF8C
            "TAN", // 0xFF8D
            "ATN", // 0xFF8E
            "FRE", // 0xFF8F
            "INP", // 0xFF90
            "POS", // 0xFF91
            "LEN", // 0xFF92
            "STR$", // 0xFF93
            "VAL", // 0xFF94
            "ASC", // 0xFF95
            "CHR$", // 0xFF96
            "PEEK", // 0xFF97
            "SPACE$", // 0xFF98
            "OCT$", // 0xFF99
            "HEX$", // 0xFF9A
            "LPOS", // 0xFF9B
            "PORT", // 0xFF9C
            "DEC", // 0xFF9D
            "BCD$", // 0xFF9E
            "CINT", // 0xFF9F
            "CSNG", // 0xFFA0
            "CDBL", // 0xFFA1
            "FIX", // 0xFFA2
            "CVI", // 0xFFA3
            "CVS", // 0xFFA4
            "CVD", // 0xFFA5
            "DSKF", // 0xFFA6
            "EOF", // 0xFFA7
            "LOC", // 0xFFA8
            "LOF", // 0xFFA9
            "FPOS", // 0xFFAA
            "MKI$", // 0xFFAB
            "MKS$", // 0xFFAC
            "MKD$", // 0xFFAD
            "[FFAE]", // 0xFFAE
            "[FFAF]", // 0xFFAF
            "[FFB0]", // 0xFFB0
            "[FFB1]", // 0xFFB1
            "[FFB2]", // 0xFFB2
            "[FFB3]", // 0xFFB3
            "[FFB4]", // 0xFFB4
            "[FFB5]", // 0xFFB5
            "[FFB6]", // 0xFFB6
            "[FFB7]", // 0xFFB7
            "[FFB8]", // 0xFFB8
            "[FFB9]", // 0xFFB9
            "[FFBA]", // 0xFFBA
            "[FFBB]", // 0xFFBB
            "[FFBC]", // 0xFFBC
            "[FFBD]", // 0xFFBD
            "[FFBE]", // 0xFFBE
            "[FFBF]", // 0xFFBF
            "[FFC0]", // 0xFFC0
            "[FFC1]", // 0xFFC1
            "[FFC2]", // 0xFFC2
            "[FFC3]", // 0xFFC3
            "[FFC4]", // 0xFFC4
            "[FFC5]", // 0xFFC5
            "[FFC6]", // 0xFFC6
            "[FFC7]", // 0xFFC7
            "[FFC8]", // 0xFFC8
            "[FFC9]", // 0xFFC9
            "[FFCA]", // 0xFFCA
            "[FFCB]", // 0xFFCB
            "[FFCC]", // 0xFFCC
            "[FFCD]", // 0xFFCD
            "[FFCE]", // 0xFFCE
            "[FFCF]", // 0xFFCF
            "[FFD0]", // 0xFFD0
            "[FFD1]", // 0xFFD1
            "[FFD2]", // 0xFFD2
            "[FFD3]", // 0xFFD3
            "[FFD4]", // 0xFFD4
            "[FFD5]", // 0xFFD5
            "[FFD6]", // 0xFFD6
            "[FFD7]", // 0xFFD7
            "[FFD8]", // 0xFFD8
            "[FFD9]", // 0xFFD9
            "[FFDA]", // 0xFFDA
            "[FFDB]", // 0xFFDB
            "[FFDC]", // 0xFFDC
            "[FFDD]", // 0xFFDD
            "[FFDE]", // 0xFFDE
            "[FFDF]", // 0xFFDF
            "[FFE0]", // 0xFFE0
            "[FFE1]", // 0xFFE1
            "[FFE2]", // 0xFFE2
            "[FFE3]", // 0xFFE3
            "[FFE4]", // 0xFFE4
            "[FFE5]", // 0xFFE5
            "[FFE6]", // 0xFFE6
            "[FFE7]", // 0xFFE7
            "[FFE8]", // 0xFFE8
            "[FFE9]", // 0xFFE9
            "[FFEA]", // 0xFFEA
            "[FFEB]", // 0xFFEB
            "[FFEC]", // 0xFFEC
            "[FFED]", // 0xFFED
            "[FFEE]", // 0xFFEE
            "[FFEF]", // 0xFFEF
            "[FFF0]", // 0xFFF0
            "[FFF1]", // 0xFFF1
            "[FFF2]", // 0xFFF2
            "[FFF3]", // 0xFFF3
            "[FFF4]", // 0xFFF4
            "[FFF5]", // 0xFFF5
            "[FFF6]", // 0xFFF6
            "[FFF7]", // 0xFFF7
            "[FFF8]", // 0xFFF8
            "[FFF9]", // 0xFFF9
            "[FFFA]", // 0xFFFA
            "[FFFB]", // 0xFFFB
            "[FFFC]", // 0xFFFC
            "[FFFD]", // 0xFFFD
            "[FFFE]", // 0xFFFE
            "[FFFF]", // 0xFFFF
        };

        private static string[] imList = null;
        private static int pos = 0;
        private static List<string> ret = new List<string>();
        private static MemoryStream dat = new MemoryStream();
        private static string line = null;
        private static bool isString = false;
        private static bool isData = false;
        private static bool isComment = false;
        private static bool isLineNumber = false;
        private static bool isAlpha = false;
        private static byte codeComment = 0;
        private static byte codeElse = 0;
        private static Dictionary<int, int> dicAddress = new Dictionary<int, int>();
        private static byte[] buf = new byte[1024];
        private static ImInfo[] imInfoList = null;
        private static int startAddress = 0;
        private static ImInfo tempInfo = new ImInfo();

        private class ImInfo
        {
            public ImInfo()
            {
            }

            public ImInfo(string name, bool isFF, byte code) : this()
            {
                this.Name = name;
                this.IsFF = isFF;
                this.Code = code;
            }

            public string Name { get; set; }

            public bool IsFF { get; set; }

            public byte Code { get; set; }
        }

        /// <summary>
        /// Keeps the text line and the Shift-JIS byte stream in step. Every piece of output goes to
        /// both.
        /// </summary>
        private static void AddText(string text)
        {
            line += text;
            byte[] bytes = Common.sjis.GetBytes(text);
            dat.Write(bytes, 0, bytes.Length);
        }

        private static void AddByte(byte c)
        {
            // These bytes are written as "`XX" hex so the listing can be encoded back byte for
            // byte. 0x80–0x9F and 0xE0–0xFC would otherwise be decoded as half of a double-byte
            // Shift-JIS pair, and 0x60 is the escape character itself.
            if ((0x80 <= c && c <= 0x9f) || (0xe0 <= c && c <= 0xfc) || c == 0x60)
            {
                line += string.Format("`{0:X2}", c);
            }
            else
            {
                line += Common.sjis.GetString(new byte[] { c });
            }

            dat.WriteByte(c);
        }

        /// <summary>
        /// Chooses the keyword table, the comment and ELSE token codes, and the base address for
        /// the first line in encoded images. Any other value leaves the previous settings in place.
        /// </summary>
        private static void SetType(BasicType type)
        {
            switch (type)
            {
                case BasicType.N88:
                    imList = im88;
                    codeComment = 0xe9;
                    codeElse = 0x9f;
                    startAddress = 0x0001;
                    break;
                case BasicType.N80:
                    imList = im80;
                    codeComment = 0xe4;
                    codeElse = 0xa1;
                    startAddress = 0x8021;
                    break;
                case BasicType.N80sr:
                    imList = im80sr;
                    codeComment = 0xe4;
                    codeElse = 0xa1;
                    startAddress = 0x8001;
                    break;
            }
        }

        public enum BasicType
        {
            N88,
            N80,
            N80sr,
        }

        /// <summary>
        /// Decodes the program twice. The first pass fills dicAddress with link address to line
        /// number for every line. The second pass can then print jump targets stored as addresses
        /// (0x0D), including forward ones. Only the second pass's output is returned.
        /// </summary>
        public static byte[] N8xToByteText(byte[] bas, BasicType type)
        {
            // The map is cleared once, before both passes, so the second pass still sees what the
            // first one collected.
            dicAddress.Clear();
            N8xToText(bas, type);
            N8xToText(bas, type);
            return dat.ToArray();
        }

        public static string[] N8xToStringText(byte[] bas, BasicType type)
        {
            dicAddress.Clear();
            N8xToText(bas, type);
            N8xToText(bas, type);
            return ret.ToArray();
        }

        /// <summary>
        /// Builds a tokenized image from listing lines of the form "&lt;line number&gt;
        /// &lt;text&gt;". Each line is written as a 2-byte link to the next line, a 2-byte line
        /// number, the tokens and a 0 terminator. All working state is static and shared with the
        /// decoder.
        /// </summary>
        public static byte[] TextToN8x(string[] texts, BasicType type, int offset, bool addFooter)
        {
            SetType(type);
            CreateImInfoList();
            dat = new MemoryStream();
            int address = startAddress + offset;
            // Empty lines are skipped, so they produce no bytes and no address step.
            foreach (string text in texts.Where(text => text.Length > 0))
            {
                // The text before the first space must parse as an int. A line with no space gives
                // IndexOf -1, and Substring then throws.
                int pos = text.IndexOf(' ');
                int lineNum = int.Parse(text.Substring(0, pos));
                // Only the low two bytes of the int are kept, written low byte first. A line
                // number above 65535 is therefore truncated.
                BitConverter.GetBytes(lineNum).CopyTo(buf, 0);
                // The local pos declared above hides the static cursor, so the class name is
                // needed here. The cursor starts at 2 because buf[0..1] already hold the line
                // number.
                N8xBasText.pos = 2;
                // Per-line modes are reset here because a string, comment or DATA run never
                // carries over to the next line.
                isString = false;
                isData = false;
                isComment = false;
                isLineNumber = false;
                string str = text.Substring(pos + 1);
                while (str.Length > 0)
                {
                    int len = TextToN8x(str);
                    str = str.Substring(len);
                }

                buf[N8xBasText.pos++] = 0;
                // The link holds the address just past this line: the tokens plus terminator (pos,
                // which includes the 2-byte line number) plus the 2-byte link. For example, with
                // N88 and offset 0, "10 END" gives buf = 0A 00 81 00, so pos = 4 and the link
                // becomes 0x0001 + 6 = 0x0007.
                address += N8xBasText.pos + 2;
                dat.Write(BitConverter.GetBytes(address), 0, 2);
                dat.Write(buf, 0, N8xBasText.pos);
            }

            // A link of 0 ends the program, so at least 2 zero bytes are always written. With
            // addFooter the image gets 11 zero bytes instead.
            int loop = addFooter ? 11 : 2;
            for (int i = 0; i < loop; i++)
            {
                dat.WriteByte(0);
            }

            return dat.ToArray();
        }

        /// <summary>
        /// Consumes one token from the front of the remaining text, appends its bytes to buf, and
        /// returns how many characters it used. The caller loops until the text is empty. The
        /// checks run in order: string/comment mode, DATA mode, line-number references, keywords,
        /// then literals.
        /// </summary>
        private static int TextToN8x(string line)
        {
            if (isString || isComment)
            {
                // The closing quote ends string mode, but the quote itself is still copied. In
                // comment mode this flag has no effect, and isComment stays set to the end of the
                // line.
                isString = line[0] != '"';
                return SetStringChar(line);
            }

            if (isData)
            {
                return SetDataChar(line);
            }

            int ret = SetLineNumber(line);
            if (ret > 0)
            {
                return ret;
            }

            foreach (ImInfo info in imInfoList)
            {
                if (line.StartsWith(info.Name))
                {
                    // When "OUT" is followed by 'T', leaving the loop skips the keyword search.
                    // The text then falls through to the literal checks below, and the O is copied
                    // as a plain character.
                    if (info.Name == "OUT")
                    {
                        if (GetChar(line, info.Name.Length) == 'T')
                        {
                            break;
                        }
                    }

                    return SetReservedWord(info);
                }
            }

            if (line.StartsWith("&O"))
            {
                return SetOctalDecimal(line);
            }

            if (line.StartsWith("&H"))
            {
                return SetHexadecimal(line);
            }

            if (char.IsDigit(line, 0))
            {
                return SetNumber(line);
            }

            if (line[0] == '.')
            {
                int p = GetDigitLen(line, 1) + 1;
                SetReal(line.Substring(0, p));
                return p;
            }

            SetChar(line);
            // An opening quote switches to string mode for the characters that follow.
            isString = line[0] == '"';
            // isAlpha is set only for an uppercase letter. Digits right after it are then copied
            // as part of a variable name, for example A1, instead of being encoded as a number.
            isAlpha = 'A' <= line[0] && line[0] <= 'Z';
            return 1;
        }

        /// <summary>
        /// Copies exactly one character as one Shift-JIS byte. A double-byte character keeps only
        /// its first byte, which is why the listing escapes such bytes with a backtick instead.
        /// </summary>
        private static void SetChar(string line)
        {
            byte[] work = new byte[1];
            Common.sjis.GetBytes(line, 0, 1, work, 0);
            buf[pos++] = work[0];
        }

        /// <summary>
        /// "`XX" is the escape that AddByte writes for a raw byte. Two hex digits are read back,
        /// and 3 characters are consumed.
        /// </summary>
        private static int SetStringChar(string line)
        {
            if (line[0] == '`')
            {
                buf[pos++] = (byte)Convert.ToInt16(line.Substring(1, 2), 16);
                return 3;
            }

            SetChar(line);
            return 1;
        }

        /// <summary>
        /// In DATA mode text is copied verbatim until ':'. The colon itself is still copied and
        /// ends the mode.
        /// </summary>
        private static int SetDataChar(string line)
        {
            // A "'" inside DATA is written as the comment token with the 3A 8F prefix the decoder
            // expects before it. It ends DATA mode and starts comment mode.
            if (line[0] == '\'')
            {
                buf[pos++] = 0x3a;
                buf[pos++] = 0x8f;
                buf[pos++] = codeComment;
                isData = false;
                isComment = true;
                return 1;
            }
            else
            {
                isData = line[0] != ':';
            }

            return SetStringChar(line);
        }

        /// <summary>
        /// After GOTO, GOSUB, THEN, RESTORE or ELSE, digits become 0x0E followed by a 2-byte line
        /// number. Spaces and commas keep this mode on, so "ON X GOTO 10,20" encodes both targets.
        /// Any other character ends the mode and returns 0, so normal tokenizing continues.
        /// </summary>
        private static int SetLineNumber(string line)
        {
            if (isLineNumber)
            {
                if (line[0] == ' ' || line[0] == ',')
                {
                    SetChar(line);
                    return 1;
                }

                int len = GetDigitLen(line, 0);
                if (len > 0)
                {
                    int lineNumber = int.Parse(line.Substring(0, len));
                    buf[pos++] = 0x0e;
                    BitConverter.GetBytes(lineNumber).CopyTo(buf, pos);
                    pos += 2;
                    return len;
                }

                isLineNumber = false;
            }

            return 0;
        }

        private static int GetDigitLen(string line, int offset)
        {
            for (int i = offset; i < line.Length; i++)
            {
                if (!char.IsDigit(line, i))
                {
                    return i - offset;
                }
            }

            return line.Length - offset;
        }

        private static int GetHexadecimalLen(string line, int offset)
        {
            for (int i = offset; i < line.Length; i++)
            {
                if (!Uri.IsHexDigit(line[i]))
                {
                    return i - offset;
                }
            }

            return line.Length - offset;
        }

        /// <summary>
        /// Emits the token for a keyword and sets the mode that the keyword opens for the text
        /// after it. The return value is the keyword length, so the caller skips the whole name.
        /// </summary>
        private static int SetReservedWord(ImInfo info)
        {
            switch (info.Name)
            {
                // "'" is stored as ':' REM followed by the dialect's comment token. The decoder
                // drops the 3A 8F pair and prints only "'".
                case "'":
                    buf[pos++] = 0x3a;
                    buf[pos++] = 0x8f;
                    isComment = true;
                    break;
                // ELSE is stored with a ':' in front, and the decoder removes it. ELSE can also be
                // followed by a bare line number.
                case "ELSE":
                    buf[pos++] = 0x3a;
                    isLineNumber = true;
                    break;
                case "REM":
                    isComment = true;
                    break;
                case "DATA":
                    isData = true;
                    break;
                case "GOTO":
                case "GOSUB":
                case "THEN":
                case "RESTORE":
                    isLineNumber = true;
                    break;
            }

            // Two-byte tokens are written as 0xFF followed by their code.
            if (info.IsFF)
            {
                buf[pos++] = 0xff;
            }

            buf[pos++] = info.Code;
            isAlpha = false;
            return info.Name.Length;
        }

        /// <summary>
        /// Writes &amp;O octal as 0x0B followed by 2 bytes, low byte first. The digit run must not
        /// be empty.
        /// </summary>
        private static int SetOctalDecimal(string line)
        {
            int len = GetDigitLen(line, 2);
            if (len == 0)
            {
                throw new Exception("Invalid Octal decimal");
            }

            int code = Convert.ToInt16(line.Substring(2, len), 8);
            buf[pos++] = 0x0b;
            BitConverter.GetBytes(code).CopyTo(buf, pos);
            pos += 2;
            isAlpha = false;
            return len + 2;
        }

        /// <summary>
        /// Writes &amp;H hex as 0x0C followed by 2 bytes. Convert.ToInt16 reads values up to FFFF
        /// as signed, and the low two bytes are the same either way. For example, "&amp;HFFFF"
        /// gives -1 and is stored as FF FF, which the decoder prints back as &amp;HFFFF.
        /// </summary>
        private static int SetHexadecimal(string line)
        {
            int len = GetHexadecimalLen(line, 2);
            if (len == 0)
            {
                throw new Exception("Invalid Hexadecimal");
            }

            int code = Convert.ToInt16(line.Substring(2, len), 16);
            buf[pos++] = 0x0c;
            BitConverter.GetBytes(code).CopyTo(buf, pos);
            pos += 2;
            isAlpha = false;
            return len + 2;
        }

        /// <summary>
        /// Encodes an unsigned decimal literal. A trailing '!' forces single, '#' forces double and
        /// '.' makes a real. Anything else is stored as an integer.
        /// </summary>
        private static int SetNumber(string line)
        {
            if (isAlpha)
            {
                SetChar(line);
                return 1;
            }

            int cnt = GetDigitLen(line, 0);
            // When the digits run to the end of the text, a space is used in its place so the
            // default integer branch is taken.
            switch (cnt < line.Length ? line[cnt] : ' ')
            {
                case '!':
                    SetSingle(float.Parse(line.Substring(0, cnt)));
                    cnt++;
                    break;
                case '#':
                    SetDouble(double.Parse(line.Substring(0, cnt)));
                    cnt++;
                    break;
                case '.':
                    int digitCount = GetDigitLen(line, cnt + 1);
                    cnt += digitCount + 1;
                    SetReal(line.Substring(0, cnt));
                    break;
                default:
                    SetInt(int.Parse(line.Substring(0, cnt)));
                    break;
            }

            return cnt;
        }

        /// <summary>
        /// A real is stored as a single whenever float parsing succeeds. Double is used only when
        /// it fails.
        /// </summary>
        private static void SetReal(string valText)
        {
            if (float.TryParse(valText, out float sngVal))
            {
                SetSingle(sngVal);
            }
            else
            {
                SetDouble(double.Parse(valText));
            }
        }

        /// <summary>
        /// Converts an IEEE single into the 4-byte layout used by the tokenized program. The sign
        /// bit moves from the top of byte 3 to the top of byte 2, the 8-bit exponent is shifted to
        /// fill byte 3, and 2 is added to it. For example, 1.0f is 00 00 80 3F; byte 3 becomes 0x7F
        /// + 2 = 0x81 and byte 2 becomes 0x00, giving 00 00 00 81.
        /// </summary>
        public static byte[] GetN88Single(float sngVal)
        {
            byte[] bytes = BitConverter.GetBytes(sngVal);
            // Zero is returned unchanged because its exponent byte must stay 0. Adding 2 would
            // turn it into a nonzero value.
            if (sngVal == 0)
            {
                return bytes;
            }

            int s = bytes[3] & 0x80;
            bytes[3] = (byte)(((bytes[3] << 1) & 0xfe) | ((bytes[2] >> 7) & 0x01));
            bytes[2] = (byte)((bytes[2] & 0x7f) | s);
            bytes[3] += 2;
            return bytes;
        }

        private static void SetSingle(float sngVal)
        {
            byte[] bytes = GetN88Single(sngVal);
            buf[pos++] = 0x1d;
            bytes.CopyTo(buf, pos);
            pos += 4;
        }

        private static void SetDouble(double dblVal)
        {
            byte[] bytes = BitConverter.GetBytes(dblVal);
            buf[pos++] = 0x1f;
            bytes.CopyTo(buf, pos);
            pos += 8;
        }

        /// <summary>
        /// 0..9 take a single byte 0x11+n, so 7 becomes 0x18. 10..255 are 0x0F plus one byte.
        /// Larger values are 0x1C plus 2 bytes, low byte first, and only the low 16 bits are kept.
        /// The decoder reads that form as signed, so for example 40000 comes back as -25536.
        /// </summary>
        private static void SetInt(int intVal)
        {
            if (intVal < 10)
            {
                buf[pos++] = (byte)(intVal + 0x11);
            }
            else if (intVal < 256)
            {
                buf[pos++] = 0x0f;
                buf[pos++] = (byte)intVal;
            }
            else
            {
                buf[pos++] = 0x1c;
                BitConverter.GetBytes(intVal).CopyTo(buf, pos);
                pos += 2;
            }
        }

        private static char GetChar(string line, int index)
        {
            return index < line.Length ? line[index] : ' ';
        }

        /// <summary>
        /// Builds the lookup list for encoding from the dialect table. Bracketed placeholder
        /// entries are left out, so they can never be matched as keywords.
        /// </summary>
        private static void CreateImInfoList()
        {
            List<ImInfo> infoList = new List<ImInfo>();
            for (int i = 0; i < 256; i++)
            {
                if (!imList[i].StartsWith("[") || !imList[i].EndsWith("]"))
                {
                    // Indexes 0..127 are one-byte tokens 0x80..0xFF. Indexes 128..255 are two-byte
                    // tokens written as 0xFF followed by the index itself. For example, index 129
                    // (LEFT$) becomes FF 81.
                    infoList.Add(new ImInfo(imList[i], 127 < i, (byte)(i | 0x80)));
                }
            }

            // Sorting and then reversing puts each name ahead of any shorter name that is its
            // prefix, such as INPUT before INP and DEFINT before DEF. The first StartsWith match
            // in TextToN8x is therefore the longest one.
            infoList.Sort((x, y) => string.Compare(x.Name, y.Name));
            infoList.Reverse();
            imInfoList = infoList.ToArray();
        }

        /// <summary>
        /// Decodes a tokenized image into listing lines (ret) and their Shift-JIS bytes with CRLF
        /// endings (dat). Decoding stops at the first line whose 2-byte link is 0. An image without
        /// that marker reads past its end.
        /// </summary>
        private static void N8xToText(byte[] bas, BasicType type)
        {
            SetType(type);
            byte[] crlf = new byte[] { 0x0d, 0x0a };
            ret.Clear();
            dat = new MemoryStream();
            pos = 0;
            int nextPos = 0;
            while (((bas[pos] << 8) + bas[pos + 1]) != 0)
            {
                isString = false;
                isData = false;
                isComment = false;
                int address = BitConverter.ToUInt16(bas, pos);
                pos += 2;
                line = string.Empty;
                // Line numbers are stored low byte first, right after the link.
                int lineNum = bas[pos] + (bas[pos + 1] << 8);
                // Each line number is keyed by the link of the line before it, which is the
                // address where this line starts. The first line is keyed by 0. ContainsKey stops
                // the second pass from adding duplicates.
                if (!dicAddress.ContainsKey(nextPos))
                {
                    dicAddress.Add(nextPos, lineNum);
                }

                nextPos = address;
                AddText(lineNum.ToString() + " ");
                pos += 2;
                while (bas[pos] != 0)
                {
                    SetLine(bas);
                }

                pos++;
                ret.Add(line);
                dat.Write(crlf, 0, 2);
            }
        }

        /// <summary>
        /// Decodes one token at pos and advances pos past it and any operand bytes.
        /// </summary>
        private static void SetLine(byte[] bas)
        {
            byte c = bas[pos++];
            // Inside a string or comment every byte is copied raw. In a string, a '"' ends string
            // mode, and in a comment nothing does.
            if (isString || isComment)
            {
                AddByte(c);
                isString = c != '"';
                return;
            }

            if (isData)
            {
                if (c != ':')
                {
                    AddByte(c);
                    return;
                }

                isData = false;
            }

            // This drops the 3A 8F pair in front of the comment token. Only 8F is skipped here, so
            // the next call prints the comment token as "'" and turns comment mode on.
            if (c == 0x3a && bas[pos] == 0x8f && bas[pos + 1] == codeComment)
            {
                pos++;
                return;
            }

            if (c == 0x3a && bas[pos] == codeElse)
            {
                return;
            }

            // Bytes below 0x0A and 0x1E have no decoding, so they are shown as [XX].
            if (c < 0x0a || c == 0x1e)
            {
                AddText(string.Format("[{0:X2}]", c));
                return;
            }

            if (c < 0x20)
            {
                SetIm(c, bas);
                return;
            }

            // Plain ASCII is copied as is. A '"' starts string mode.
            if (c < 0x80)
            {
                AddByte(c);
                isString = c == '"';
                return;
            }

            if (c < 0xff)
            {
                AddText(imList[c - 0x80]);
                // DATA (0x84) and REM (0x8F) are the same code in every dialect, but the comment
                // token differs, so codeComment is used for that one.
                isData = c == 0x84;
                isComment = c == 0x8f || c == codeComment;
                return;
            }

            // After 0xFF, the next byte indexes the second half of the table directly. For
            // example, FF 81 gives imList[0x81], which is LEFT$. A second byte below 0x80 has no
            // entry and is shown as [FFxx].
            c = bas[pos++];
            AddText(c < 0x80 ? string.Format("[FF{0:X2}]", c) : imList[c]);
        }

        private static void SetIm(byte c, byte[] bas)
        {
            // 0x11..0x1B are one-byte constants holding c − 0x11. The switch below has no case for
            // them.
            if (0x11 <= c && c <= 0x1b)
            {
                AddText(string.Format("{0}", c - 0x11));
            }

            switch (c)
            {
                case 0x0a:
                    AddByte(0x0a);
                    break;
                case 0x0b:
                    AddText("&O" + Convert.ToString(GetUShortInt(bas), 8));
                    break;
                case 0x0c:
                    AddText(string.Format("&H{0:X}", GetUShortInt(bas)));
                    break;
                case 0x0d:
                    int nextAddress = GetUShortInt(bas);
                    // Stored address-form references are matched against the map with 1 added. If
                    // no line starts there, the raw value is printed as ADDRxxxx, and that text
                    // will not encode back into a reference.
                    if (dicAddress.TryGetValue(nextAddress + 1, out int lineNum))
                    {
                        AddText(lineNum.ToString());
                    }
                    else
                    {
                        AddText(string.Format("ADDR{0:X4}", nextAddress));
                    }

                    break;
                case 0x0e:
                    AddText(GetUShortInt(bas).ToString());
                    break;
                case 0x0f:
                    // 0x0F carries one unsigned byte.
                    int code = bas[pos++];
                    AddText(code.ToString());
                    break;
                case 0x10:
                    AddText("[10]");
                    break;
                case 0x1c:
                    // 0x1C carries a signed 16-bit value.
                    AddText(GetShortInt(bas).ToString());
                    break;
                // A value with no decimal point gets '!' so it encodes back as a single instead of
                // an integer. For example, 3.0 prints as "3!". The format keeps at most five
                // decimal places.
                case 0x1d:
                    float sngVal = GetSingle(bas);
                    string txt = sngVal == 0 ? "0" : sngVal.ToString("#.#####");
                    AddText(txt + (txt.Contains(".") ? "" : "!"));
                    break;
                case 0x1e:
                    AddText("[1E]");
                    break;
                case 0x1f:
                    AddText(GetDouble(bas).ToString());
                    break;
            }
        }

        private static int GetUShortInt(byte[] bas)
        {
            int ret = BitConverter.ToUInt16(bas, pos);
            pos += 2;
            return ret;
        }

        private static int GetShortInt(byte[] bas)
        {
            int ret = BitConverter.ToInt16(bas, pos);
            pos += 2;
            return ret;
        }

        /// <summary>
        /// This is the reverse of GetN88Single: subtract 2 from the exponent byte, then move the
        /// sign bit back to the top of byte 3. For example, 00 00 00 81 becomes 00 00 80 3F, which
        /// is 1.0f.
        /// </summary>
        private static float GetSingle(byte[] bas)
        {
            byte[] work = new byte[4];
            Array.Copy(bas, pos, work, 0, 4);
            pos += 4;
            // An exponent byte of 0 is zero, as GetN88Single writes it.
            if (work[3] == 0)
            {
                return 0;
            }

            int x = work[2] & 0x80;
            work[3] -= 2;
            work[2] = (byte)((work[2] & 0x7f) | ((work[3] << 7) & 0x80));
            work[3] = (byte)(((work[3] >> 1) & 0x7f) | x);
            return BitConverter.ToSingle(work, 0);
        }

        private static double GetDouble(byte[] bas)
        {
            byte[] work = new byte[8];
            Array.Copy(bas, pos, work, 0, 8);
            pos += 8;
            return BitConverter.ToDouble(work, 0);
        }
    }
}
