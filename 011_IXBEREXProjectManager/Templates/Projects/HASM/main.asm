; $projectname$
        ORG     0000H
START:  JMP     START
        END
