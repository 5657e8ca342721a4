// $projectname$
int $projectname$_version()
{
    return 1;
}
