/*
 * One path command: an element type plus up to six short operands, with Count telling how many of
 * Data1 to Data6 hold values.
 */
namespace ValsaVio.Common
{
  using ValsaVio.Diagnostics;

  public class ZZMLSGPathElement
  {
    public ZZMLSGPathElementType ElementType;
    public byte Count;
    public short Data1, Data2, Data3, Data4, Data5, Data6;
    
    /// <summary>
    /// Constructors exist for 0, 1, 2, 4 and 6 operands, each setting Count to match and zeroing
    /// the unused slots; the deserializer can also produce Count 3 or 5.
    /// </summary>
    public ZZMLSGPathElement(ZZMLSGPathElementType type)  {   ElementType = type;  Count = 0;  Data1=Data2=Data3=Data4=Data5=Data6=0;    }
    public ZZMLSGPathElement(ZZMLSGPathElementType type, short d1)  {   ElementType = type;  Count = 1;  Data1=d1;  Data2=Data3=Data4=Data5=Data6=0;    }
    public ZZMLSGPathElement(ZZMLSGPathElementType type, short d1, short d2)  {   ElementType = type;  Count = 2;  Data1=d1;  Data2=d2;  Data3=Data4=Data5=Data6=0;    }
    public ZZMLSGPathElement(ZZMLSGPathElementType type, short d1, short d2, short d3, short d4)  
    { 
      ElementType = type;  
      Count = 4;  
      Data1=d1;  
      Data2=d2;  
      Data3=d3;  
      Data4=d4; 
      Data5=Data6=0;
      CONSTRAINT.TODO("4 element paths not implemented");  
    }
    public ZZMLSGPathElement(ZZMLSGPathElementType type, short d1, short d2, short d3, short d4, short d5, short d6)  
    { 
      ElementType = type;  
      Count = 6;  
      Data1=d1;  
      Data2=d2;  
      Data3=d3;  
      Data4=d4;  
      Data5=d5;  
      Data6=d6;
      CONSTRAINT.TODO("6 element paths not implemented"); 
    }
  }
}
