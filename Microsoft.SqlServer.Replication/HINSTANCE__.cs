// The native module handle the Module externs pass around (a Windows HINSTANCE); only its address is used.
internal struct HINSTANCE__
{
}
