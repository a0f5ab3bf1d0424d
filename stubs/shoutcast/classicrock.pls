[playlist]
NumberOfEntries=1
File1=http://localhost:8000/streams/classicrock
Title1=(#1 - 1/100) classicrock
Length1=-1
Version=2
