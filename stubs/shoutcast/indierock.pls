[playlist]
NumberOfEntries=1
File1=http://localhost:8000/streams/indierock
Title1=(#1 - 1/100) indierock
Length1=-1
Version=2
