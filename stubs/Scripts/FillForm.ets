#Application DemoWin
; Fills the form, then checks it.
*FillForm
    Name = [UserName]
    City = Paris
*CheckFieldValues
    Name = Sam
    City = Paris
