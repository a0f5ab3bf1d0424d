[playlist]
NumberOfEntries=1
File1=http://localhost:8000/streams/smoothjazz
Title1=(#1 - 1/100) smoothjazz
Length1=-1
Version=2
