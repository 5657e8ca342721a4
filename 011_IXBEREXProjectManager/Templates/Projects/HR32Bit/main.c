/* $projectname$ */
int main(void)
{
    while (1)
    {
    }
}
