#Application DemoWin
*FillForm
    Name = [UserName]
#IncludeFile CheckName.inc
