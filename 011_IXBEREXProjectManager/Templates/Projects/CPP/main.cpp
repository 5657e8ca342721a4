// $projectname$
int main()
{
    for (;;)
    {
    }
}
